/*
 * Checks that NetworkConnectivityService decides internet access from a probe answer and a link
 * check, and reports the result through its change event.
 */
using System.Net;
using ZalroRia.Utils;

namespace ZalroRia.Tests;

public class NetworkConnectivityServiceTests
{
    [Fact]
    public async Task OnlyA204AnswerCountsAsInternet()
    {
        var changes = new List<bool>();
        // The last argument says whether a network link exists; here it does, and the stub answers
        // 204.
        using var online = new NetworkConnectivityService(new StubHandler(HttpStatusCode.NoContent), true, TimeProvider.System, () => true);
        online.InternetAvailabilityChanged += (_, available) => changes.Add(available);

        await online.InitializeAsync();

        Assert.True(online.IsInternetAvailable);
        // This first probe raises InternetAvailabilityChanged exactly once, with true.
        Assert.Equal(new[] { true }, changes);

        // A captive portal answers 200, and without a link no probe is made at all.
        var portal = new StubHandler(HttpStatusCode.OK);
        using var behindPortal = new NetworkConnectivityService(portal, true, TimeProvider.System, () => true);
        await behindPortal.InitializeAsync();
        Assert.False(behindPortal.IsInternetAvailable);

        var unused = new StubHandler(HttpStatusCode.NoContent);
        using var noLink = new NetworkConnectivityService(unused, true, TimeProvider.System, () => false);
        await noLink.InitializeAsync();
        Assert.False(noLink.IsInternetAvailable);
        Assert.Empty(unused.Requests);
    }
}
