/*
 * Tests switch discovery, connection set-up and the switch API commands against fake network
 * pieces. FakeResolver returns fixed mDNS hosts and records the service types requested. NoPrompt
 * cancels every selection, and StubHandler answers HTTP requests and keeps each one with its body.
 * The connection tests share one MemoryCredentialStore and TokenManager, so what one step stores,
 * persists or drops is what the next step checks. The login test runs in order: monitor, then
 * authenticator, then logout service.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Security;
using ZalroRia.DataModels;
using ZalroRia.SwitchUtils;
using ZalroRia.SwitchUtils.ApiCommands;
using ZalroRia.SwitchUtils.Interfaces;
using ZalroRia.Utils;
using Zeroconf;

namespace ZalroRia.Tests;

/// <summary>
/// Ignores scan time, retries and interfaces, and answers every resolve with the same hosts.
/// </summary>
internal sealed class FakeResolver(params IZeroconfHost[] hosts) : IMdnsResolver
{
    public List<string> Protocols { get; } = new();

    public Task<IReadOnlyList<IZeroconfHost>> ResolveAsync(IEnumerable<string> protocols, TimeSpan scanTime, int retries = 2, int retryDelayMilliseconds = 2000,
        Action<IZeroconfHost> callback = null!, CancellationToken cancellationToken = default, NetworkInterface[] netInterfacesToSendRequestOn = null!)
    {
        // Records the requested service types so a test can check which service was searched.
        Protocols.AddRange(protocols);
        return Task.FromResult<IReadOnlyList<IZeroconfHost>>(hosts);
    }
}

internal sealed record Host(string DisplayName, IReadOnlyList<string> IPAddresses) : IZeroconfHost;

internal sealed class NoPrompt : ISwitchDiscoveryPrompt, ISubnetMismatchPrompt
{
    /// <summary>
    /// Cancels any choice among several switch addresses, so no test stops for a selection.
    /// </summary>
    public Task<SwitchSelectionResult> SelectSwitchIpAsync(string[] ips, string lastKnownIp, CancellationToken ct)
        => Task.FromResult(new SwitchSelectionResult { Outcome = SwitchSelectionOutcome.Cancelled });
    public Task ShowAsync(string localIp, string mask, string switchIp, CancellationToken ct) => Task.CompletedTask;
}

public class SwitchDiscoveryTests
{
    [Fact]
    public async Task OnlyIPv4AddressesOfTheSwitchServiceAreCandidates()
    {
        var resolver = new FakeResolver(
            new Host("7f3e.Telvonex S22 Switch", new[] { "192.0.2.10", "fe80::1" }),
            new Host("7f3f.Telvonex S22 Switch", new[] { "192.0.2.10" }),
            new Host("a1b2.Telvonex Q1 Camera", new[] { "192.0.2.20" }));

        string[] candidates = await new SwitchDetection(new NoTelemetry(), resolver).DiscoverCandidatesAsync(null, CancellationToken.None);

        // The IPv6 address and the camera are dropped, and the shared IPv4 address appears once.
        Assert.Equal(new[] { "192.0.2.10" }, candidates);
        Assert.Contains("_Telvonex._tcp.local.", resolver.Protocols);
        // A resolver that finds nothing gives an empty array.
        Assert.Empty(await new SwitchDetection(new NoTelemetry(), new FakeResolver()).DiscoverCandidatesAsync(null, CancellationToken.None));
    }

    [Fact]
    public void ACardThatCannotBeSearchedSkipsTheRound()
    {
        // CardMismatch with the flag true skips the round, and so does Ready with the flag false;
        // NotFound with the flag false does not.
        Assert.True(SwitchDetection.ShouldSkipDiscoveryRound(NetworkUtils.InternalNicStatus.CardMismatch, true));
        Assert.True(SwitchDetection.ShouldSkipDiscoveryRound(NetworkUtils.InternalNicStatus.Ready, false));
        Assert.False(SwitchDetection.ShouldSkipDiscoveryRound(NetworkUtils.InternalNicStatus.NotFound, false));
        // The MAC column of the arp line for the requested address comes back upper-cased and
        // without dashes.
        Assert.Equal("AABBCCDDEEFF", SwitchDetection.ParseMacAddressFromArp("  192.0.2.10    aa-bb-cc-dd-ee-ff     dynamic", "192.0.2.10"));
    }
}

public class SwitchConnectionTests
{
    /// <summary>
    /// The first client is used for validated https and the second for relaxed https; without a
    /// relaxed handler both use the same handler.
    /// </summary>
    private static HttpClientFactory Factory(HttpMessageHandler validated, HttpMessageHandler? relaxed = null)
        => new(new HttpClient(validated), new HttpClient(relaxed ?? validated));

    /// <summary>
    /// Every request throws HttpRequestException, as a refused connection would.
    /// </summary>
    private static StubHandler Refusing() => new(_ => throw new HttpRequestException("refused"));

    [Fact]
    public async Task ProtocolFallsBackToHttpsWithoutCertificateCheck()
    {
        var relaxed = new StubHandler(HttpStatusCode.OK);
        // The validated client refuses, so the resolver must fall back to the relaxed client and
        // report https-relaxed.
        var resolver = new ProtocolResolver(Factory(Refusing(), relaxed));

        Assert.Equal("https-relaxed", await resolver.GetApiProtocolAsync("192.0.2.10", CancellationToken.None));
        // The probe uses an https URL with the informationabout path, even though the label says
        // relaxed.
        Assert.Equal("https://192.0.2.10/api/toolkit/informationabout/", relaxed.Requests[0].Request.RequestUri!.ToString());
        // Once known, the protocol is revalidated with one call.
        Assert.Equal("https-relaxed", await resolver.ValidateAndDetermineProtocolAsync("192.0.2.10", CancellationToken.None));
        // Revalidation sends one more probe through the relaxed client, raising its count to 2.
        Assert.Equal(2, relaxed.Requests.Count);
    }

    [Fact]
    public async Task AuthenticationCheckSendsTheTokenAndDropsARejectedOne()
    {
        var store = new MemoryCredentialStore();
        var tokens = new TokenManager(store);
        var accepting = new StubHandler(HttpStatusCode.OK);

        // With no token stored, the check fails without sending a request.
        Assert.False(await new SwitchAuthenticationChecker(Factory(accepting), tokens).CheckAuthenticationAsync("192.0.2.10", "https", CancellationToken.None));
        Assert.Empty(accepting.Requests);

        tokens.StoreToken("abc");
        // The persisted copy is saved by hand so the test can see it removed later.
        store.Save(TokenManager.TokenKey, "token", "abc");
        // https-relaxed still builds an https URL, and the token goes in the Authorization header
        // under the Token scheme.
        Assert.True(await new SwitchAuthenticationChecker(Factory(accepting), tokens).CheckAuthenticationAsync("192.0.2.10", "https-relaxed", CancellationToken.None));
        var request = accepting.Requests.Single().Request;
        Assert.Equal("https://192.0.2.10/api/toolkit/informationgeneralstatic/?format=json", request.RequestUri!.ToString());
        Assert.Equal(new AuthenticationHeaderValue("Token", "abc"), request.Headers.Authorization);

        // A 401 answer drops the token from memory and from the credential store.
        Assert.False(await new SwitchAuthenticationChecker(Factory(new StubHandler(HttpStatusCode.Unauthorized)), tokens).CheckAuthenticationAsync("192.0.2.10", "https", CancellationToken.None));
        Assert.Null(tokens.GetTokenAsStringTransient());
        Assert.False(store.Exists(TokenManager.TokenKey));
    }

    [Fact]
    public async Task LoginStoresTheTokenLogoutRemovesItAndAFailedLoginLeavesNone()
    {
        var store = new MemoryCredentialStore();
        var tokens = new TokenManager(store);
        string answer = "{\"auth_token\":\"tok-1\"}";
        var status = HttpStatusCode.OK;
        // The lambda reads status and answer as each request arrives, so changing them later
        // changes the next answers.
        var handler = new StubHandler(_ => new HttpResponseMessage(status) { Content = new StringContent(answer) });
        var factory = Factory(handler);
        // The resolver finds nothing and the prompts cancel; the monitor is taken online directly
        // through the subnet gate below.
        var monitor = new SwitchMonitor(new SwitchDetection(new NoTelemetry(), new FakeResolver()), new ProtocolResolver(factory),
            new SwitchAuthenticationChecker(factory, tokens), new NoPrompt(), new NoPrompt(), new NoTelemetry());
        // The switch answers on this machine's loopback network, so the monitor takes it online.
        Assert.Equal(CandidateValidationResult.Online, await monitor.TrySubnetGateAndEnterOnlineAsync("127.0.0.1", CancellationToken.None));
        var authenticator = new SwitchAuthenticator(monitor, tokens, new ApiCommandExecutor(factory));

        // The login posts user and passwd as JSON to the login path, and must store the returned
        // auth_token and mark the monitor authenticated.
        var result = await authenticator.AuthenticateAsync("admin", Secure("secret"), CancellationToken.None);

        Assert.True(result.IsSuccess);
        Assert.Equal("tok-1", tokens.GetTokenAsStringTransient());
        Assert.True(monitor.IsAuthenticated);
        var login = handler.Requests.Last();
        Assert.Equal("https://127.0.0.1/api/authentication/user/login/", login.Request.RequestUri!.ToString());
        Assert.Equal("{\"user\":\"admin\",\"passwd\":\"secret\"}", login.Body);

        // Logging out from Settings forgets the remembered token and revokes it on the switch.
        store.Save(TokenManager.TokenKey, "token", "tok-1");
        var logout = new SwitchLogoutService(monitor, tokens, authenticator, new NoTelemetry());
        Assert.True(logout.CanLogout);
        Assert.True(logout.Logout());
        Assert.Null(tokens.GetTokenAsStringTransient());
        Assert.False(store.Exists(TokenManager.TokenKey));
        Assert.False(monitor.IsAuthenticated);
        // The revoke request may arrive after Logout returns, so the loop polls for up to 50 × 20
        // ms = 1 s.
        for (int i = 0; i < 50 && !handler.Requests.Any(r => r.Request.RequestUri!.AbsolutePath.EndsWith("/logout/")); i++)
            await Task.Delay(20);
        // The revoke still carries tok-1 although the local token is already cleared, so the token
        // is read before it is forgotten.
        var revoke = handler.Requests.Single(r => r.Request.RequestUri!.AbsolutePath == "/api/authentication/user/logout/").Request;
        Assert.Equal(new AuthenticationHeaderValue("Token", "tok-1"), revoke.Headers.Authorization);

        // A blocked login, even one whose answer carries a token, stores no token and ends a
        // logged-in state.
        monitor.SetAuthenticationState(true);
        status = HttpStatusCode.Forbidden;
        answer = "{\"auth_token\":\"tok-2\",\"remaining_block_time\":120}";
        result = await authenticator.AuthenticateAsync("admin", Secure("wrong"), CancellationToken.None);
        // The result equals the tuple (false, true, 120), where 120 is the answer's
        // remaining_block_time.
        Assert.Equal((false, true, 120), result);
        Assert.Null(tokens.GetTokenAsStringTransient());
        Assert.False(monitor.IsAuthenticated);
        // Without the model's persistent login nothing goes to the credential store.
        Assert.False(tokens.PersistToken());
    }

    /// <summary>
    /// Copies the text into a SecureString one character at a time, the form AuthenticateAsync
    /// takes the password in.
    /// </summary>
    private static SecureString Secure(string text)
    {
        var secure = new SecureString();
        foreach (char c in text) secure.AppendChar(c);
        return secure;
    }
}

public class SwitchApiCommandTests
{
    /// <summary>
    /// Feeds a canned 200 answer to the command's parser, so each command's JSON mapping is tested
    /// without a switch.
    /// </summary>
    private static async Task<T> Parse<T>(BaseApiCommand<T> command, string json)
        => await command.ProcessResponseAsync(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json) });

    [Fact]
    public async Task DashboardCommandsReadTheSwitchAnswers()
    {
        const string ip = "192.0.2.10", token = "t";
        Assert.Equal("2.1.0", (await Parse(new GetFirmwareVersionCommand(ip, "https"), "[{\"version\":\"2.1.0\",\"product\":\"S22\"}]"))[0].version);
        Assert.Equal("SN42", (await Parse(new GetSerialNumberCommand(ip, "https", token), "[{\"mdoel_name\":\"S22\",\"serial_number\":\"SN42\"}]"))[0].SerialNumber);
        Assert.Equal(2, (await Parse(new GetPortInfoCommand(ip, "https", token), "[{\"id\":\"1\",\"linked\":true},{\"id\":\"2\",\"linked\":true},{\"id\":\"3\",\"linked\":false}]")).Count(p => p.Linked));
        // The bitrate answer is a single object, yet it is parsed into a list and read here
        // through index 0.
        Assert.Equal(1250.5, (await Parse(new GetBitrateCommand(ip, "https", token), "{\"transmit_rate\":{\"transmit\":1250.5}}"))[0].TransmitRate.Transmit);
        Assert.Equal("3 days", (await Parse(new GetUptimeCommand(ip, "https"), "[{\"uptime\":\"3 days\"}]"))[0].Uptime);
        var network = (await Parse(new GetNetworkOverviewCommand(ip, "https", token), "[{\"ipv4\":{\"ipaddr\":\"192.0.2.10\",\"netmask\":\"255.255.255.0\",\"gateway\":\"192.0.2.1\"},\"hostinfo\":{\"dns_1\":\"192.0.2.53\",\"dns_2\":\"\"}}]"))[0];
        Assert.Equal(("255.255.255.0", "192.0.2.53"), (network.Ipv4.Netmask, network.HostInfo.Dns1));
        // enabled arrives as the string "true", while has_other_dhcp is a JSON boolean.
        var dhcp = (await Parse(new GetDhcpOverviewCommand(ip, "https", token), "[{\"enabled\":\"true\",\"start_ip\":\"192.0.2.100\",\"end_ip\":\"192.0.2.200\",\"has_other_dhcp\":true}]"))[0];
        Assert.Equal(("192.0.2.100", "192.0.2.200", true), (dhcp.StartIp, dhcp.EndIp, dhcp.HasOtherDhcp));
        // The leases command returns only the number of entries, so two empty objects count as 2.
        Assert.Equal(2, await Parse(new GetDhcpLeasesCommand(ip, "https", token), "[{},{}]"));
        Assert.Equal(120, (await Parse(new GetPowerBudgetCommand(ip, "https", token), "[{\"power_budget\":120}]"))[0].PowerBudget);
        Assert.Equal("class", (await Parse(new GetPowerPolicyCommand(ip, "https", token), "[{\"policy\":\"class\"}]"))[0].Policy);
        // The requested power of the two ports adds up to 19.5, compared to three decimals to
        // absorb floating-point error.
        Assert.Equal(19.5, (await Parse(new GetPowerRequestedCommand(ip, "https", token), "[{\"id\":1,\"power_requested\":15.4},{\"id\":2,\"power_requested\":4.1}]")).Sum(p => p.PowerRequested), 3);
    }

    [Fact]
    public async Task LogsKeepTheSwitchsFileName()
    {
        var response = new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(new byte[] { 1, 2, 3 }) };
        // The answer quotes the file name in Content-Disposition, and the result must carry it
        // without the quotes.
        response.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment") { FileName = "\"report.txt\"" };

        var result = await new GetLogsCommand("192.0.2.10", "https", "t").ProcessResponseAsync(response);

        Assert.Equal("report.txt", result.FileName);
        Assert.Equal(new byte[] { 1, 2, 3 }, result.FileData);
        // The request for https-relaxed is again an https URL, with type=txt.
        Assert.Equal("https://192.0.2.10/api/telvonex_center/system_report/?type=txt", new GetLogsCommand("192.0.2.10", "https-relaxed", "t").BuildRequest().RequestUri!.ToString());
    }

    [Fact]
    public async Task PoeForAllPortsIsOnePatchWithTheAdminState()
    {
        // Switching PoE on every port is a single PATCH to poes/all that carries only admin_state.
        using var request = new PoeControllerCommand("192.0.2.10", "https", "t", enable: false).BuildRequest();

        Assert.Equal(HttpMethod.Patch, request.Method);
        Assert.Equal("https://192.0.2.10/api/power_supplier/poes/all/", request.RequestUri!.ToString());
        Assert.Equal("{\"admin_state\":false}", await request.Content!.ReadAsStringAsync());
        Assert.Equal("Token", request.Headers.Authorization!.Scheme);
        // An empty token is refused at construction with ArgumentNullException.
        Assert.Throws<ArgumentNullException>(() => new PoeControllerCommand("192.0.2.10", "https", "", true));
    }

    [Fact]
    public async Task FirmwareIsFoundOnlineAndUploadedAsAFile()
    {
        // The lookup maps the content entry to id 7 and version 2.2.0, and an empty content list
        // gives null.
        var published = await Parse(new GetPublishedSwitchVersionCommand("81445", "bearer"),
            "{\"content\":[{\"id\":7,\"version\":\"2.2.0\",\"path\":\"fw.bin\",\"releaseNotesPath\":\"notes\"}]}");
        Assert.Equal((7, "2.2.0"), (published!.Id, published.Version));
        Assert.Null(await Parse(new GetPublishedSwitchVersionCommand("81445", "bearer"), "{\"content\":[]}"));

        using var folder = new TempFolder();
        string file = Path.Combine(folder.Path, "fw_2.2.0.bin");
        File.WriteAllBytes(file, new byte[] { 9, 9 });
        // The firmware is sent as a POST with one multipart part; its file name comes from the
        // path, with surrounding quotes trimmed, and its bytes are the file's.
        using var request = new InstallFirmwareCommand("192.0.2.10", "https-relaxed", "t", file).BuildRequest();

        Assert.Equal(HttpMethod.Post, request.Method);
        Assert.Equal("https://192.0.2.10/api/software_center/firmware/", request.RequestUri!.ToString());
        var part = Assert.Single((MultipartFormDataContent)request.Content!);
        Assert.Equal("fw_2.2.0.bin", part.Headers.ContentDisposition!.FileName!.Trim((char)34));
        Assert.Equal(new byte[] { 9, 9 }, await part.ReadAsByteArrayAsync());
        // Built with https-relaxed, the command does not request certificate validation.
        Assert.False(new InstallFirmwareCommand("192.0.2.10", "https-relaxed", "t", file).ValidateCertificate);
    }
}
