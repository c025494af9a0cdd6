using MeldaRix.Client.Windows.NetSparkle;

namespace ObdaVik.Helpers
{
    public interface INetSparkleFactory
    {
        INetSparkle CreatInstance(NetSparkleConfiguration config);
    }
}
