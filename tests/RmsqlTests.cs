using Xunit;

namespace RmsqlTests
{
    [Collection("agent")]
    public class RmsqlTests
    {
        string output;

        [Fact]
        public void NoArgumentsPrintsUsage()
        {
            Assert.Equal(0, Agent.Rmsql(out output));
            Assert.Contains("Command is one of the following:", output);
        }

        [Fact]
        public void PortIsStoredShownAndRangeChecked()
        {
            try
            {
                Assert.Equal(0, Agent.Rmsql(out output, "port", "-n", "9940"));
                Agent.Rmsql(out output, "port");
                Assert.Contains("Current port number is: 9940", output);
                Assert.Equal(1, Agent.Rmsql(out output, "port", "-n", "80"));
                Assert.Contains("Port number should be in between 1024 and 65535", output);
            }
            finally
            {
                Agent.SetProtocol(Agent.Port.ToString(), "tcp");
            }
        }
    }
}
