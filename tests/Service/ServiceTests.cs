/*
 * Starts the service with no adapter, registers as its client, expects an empty adapter list, then
 * stops the service and finds the stop message in its log.
 */
using Valdano.Wireless.API.Ultrawideband;
using Xunit;

namespace Valdano.Tests.Service
{
    public class ServiceTests
    {
        [Fact]
        public void StartsUnderMonoServiceServesAClientAndEndsOnStop()
        {
            using (ServiceProcess service = new ServiceProcess(false))
            {
                UltrawidebandAdapterManager manager = service.Register("ServiceTests");
                Assert.Empty(manager.Adapters.SafeList);

                service.Stop();
                Assert.Contains("WiCenterDaemon has successfully been stopped.", service.ReadLog());
            }
        }
    }
}
