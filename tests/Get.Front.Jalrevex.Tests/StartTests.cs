using System.Linq;
using Xunit;

namespace Get.Front.Jalrevex.Tests
{
    public class StartTests
    {
        [Fact]
        public void WithoutALicenceThePluginShowsItsErrorAndRegistersNothing()
        {
            var host = Front.Host;
            // Only messages from this start are compared.
            var seen = host.Messages.Count;

            using (new JalrevexPlugin())
            {
                Assert.Equal(new[] { "error: Для плагина JalrevexPlugin нет лицензии с id: 21016318. Пожалуйста обратитесь в службу технической поддержки!" },
                    host.Messages.Skip(seen));
                // Without a licence there must be no buttons and no shutdown request.
                Assert.Empty(host.Buttons);
                Assert.False(host.ShutdownRequested);
            }
        }
    }
}
