using Xunit;

namespace Calvirel.Hammer.UpdateProgram.Tests
{
    /// The test classes that share the stand-in server, one at a time.
    [CollectionDefinition("Server")]
    public class ServerCollection : ICollectionFixture<StandInServer>
    {
    }
}
