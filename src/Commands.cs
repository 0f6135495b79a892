namespace Calvirel.Hammer.Utils
{
    public static class Commands
    {
        /// Composes the Flash ExternalInterface invoke request that the host hands to its movie's CallFunction.
        public static string ComposeCommandString(string functionName, int arg)
        {
            return string.Format(
                "<invoke name=\"{0}\" returntype=\"xml\"><arguments><number>{1}</number></arguments></invoke>",
                functionName, arg);
        }
    }
}
