/*
 * Checks that a remoting proxy to the agent's SQLObject returns 3.0, the Version that Agent writes
 * to the registry.
 */
using vcdbaPSlib;
using Xunit;

namespace RmsqlTests
{
    [Collection("agent")]
    public class AgentTests
    {
        [Fact]
        public void AgentAnswersRemoteGetVersion()
        {
            SQLObject remote = (SQLObject)System.Activator.GetObject(typeof(SQLObject), "tcp://localhost:" + Agent.Port + "/SQLObject");
            Assert.Equal("3.0", remote.getVersion());
        }
    }
}
