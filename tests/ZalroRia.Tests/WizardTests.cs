using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using ZalroRia.DataModels;
using ZalroRia.PipeHandling.Configuration;
using ZalroRia.PipeHandling.Protocol;
using ZalroRia.PipeHandling.Security;
using ZalroRia.PipeHandling.Wizard;
using ZalroRia.Wizard;
using ZalroRia.Wizard.FinishTasks;

namespace ZalroRia.Tests;

public class WizardTests
{
    private static WizardData ChangedData()
    {
        // The theme task applies the theme through the running program's theme manager, so it is
        // left out here.
        var data = new WizardData { ThemeSettings = null! };
        data.ComputerNameSettings.ComputerName = "NVR-01";
        data.DateTime.IsContentChanged = true;
        data.NetworkSettingsList.Add(new NetworkSettings { NicName = "NIC1", IsContentChanged = true });
        data.NetworkSettingsList.Add(new NetworkSettings { NicName = "NIC2" });
        return data;
    }

    [Fact]
    public void FinisherBuildsOneTaskPerSectionAndAdapter()
    {
        var finisher = new WizardFinisher(null!, new PipeAuthenticationService());
        finisher.Initialize(ChangedData());

        var tasks = finisher.Tasks.ToList();
        // Tasks follow the section order: computer name, date and time, then one per adapter in
        // list order.
        Assert.Equal(new[] { "SetComputerNameTask", "DateAndTimeSettingsTask", "NetworkSettingsTask", "NetworkSettingsTask" },
            tasks.Select(t => t.TaskType));
        Assert.Equal(new[] { true, true, true, true }, tasks.Select(t => t.RequiresElevation));
        Assert.Equal(new[] { false, true, true, false }, tasks.Select(finisher.CheckIfContentChanged));

        // A workstation adds the in-process power task; initializing again rebuilds the list.
        var data = ChangedData();
        data.PowerConfig = new PowerSettings { IsContentChanged = true };
        // A second Initialize replaces the list, giving 5 tasks rather than 9.
        finisher.Initialize(data);
        var power = Assert.Single(finisher.Tasks, t => t is PowerSettingsTask);
        Assert.False(power.RequiresElevation);
        Assert.Equal(5, finisher.Tasks.Count());
    }

    [Fact]
    public void ElevatedArgumentsRoundTripToTheHelper()
    {
        var tasks = new ZalroRia.Wizard.Interfaces.IWizardTask[]
        {
            new SetComputerNameTask(new ComputerNameSettings()),
            new NetworkSettingsTask(new NetworkSettings())
        };

        // The argument is Base64 of UTF-8 JSON.
        string argument = WizardPipeServerService.BuildElevatedArguments(tasks, "token==");

        // App.xaml.cs and ElevatedTaskHandler read it this way.
        var parsed = JsonSerializer.Deserialize<ElevatedTaskArguments>(Encoding.UTF8.GetString(Convert.FromBase64String(argument)))!;
        Assert.Equal("wizard", parsed.Feature);
        Assert.Equal("token==", parsed.AuthToken);
        // The parent is the process that built the arguments.
        Assert.Equal(Environment.ProcessId, parsed.ParentProcessId);
        Assert.Equal(new[] { "SetComputerNameTask", "NetworkSettingsTask" }, ElevatedTaskHandler.DeserializeTaskIdentifiers(parsed.TaskData));
    }

    [Fact]
    public void SignaturesRejectOtherTokensAndTamperedPayloads()
    {
        var auth = new PipeAuthenticationService();
        string token = auth.GenerateToken();
        string signature = auth.SignMessage("id|time|{}", token);

        Assert.True(auth.VerifySignature("id|time|{}", signature, token));
        // A single added space fails verification, so the signature covers the exact text.
        Assert.False(auth.VerifySignature("id|time|{ }", signature, token));
        Assert.False(auth.VerifySignature("id|time|{}", signature, auth.GenerateToken()));
        Assert.False(auth.VerifySignature("id|time|{}", "not base64", token));
        // An empty message is refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => auth.SignMessage("", token));
    }

    [Fact]
    public async Task PipeMessagesAreAcceptedOnlyWhenSignedAndFresh()
    {
        var auth = new PipeAuthenticationService();
        var options = NamedPipeOptions.WizardDefaults();
        string token = auth.GenerateToken();

        // A message sent the program's way is read back.
        var message = await ThroughPipe(pipe => PipeMessageHelper.SendMessageAsync(pipe, new WizardPipeResponse { HasErrors = true }, token, auth, options, CancellationToken.None), token);
        Assert.True(message.Payload!.HasErrors);

        // A payload changed after signing, a message older than the maximum age, or one signed
        // with another token is refused.
        var sent = new WizardPipeResponse { HasErrors = true };
        // The signature covers an empty response, while the payload carries HasErrors = true.
        byte[] tampered = Frame(auth, token, DateTime.UtcNow, JsonSerializer.Serialize(new WizardPipeResponse()), sent);
        // The timestamp is one minute beyond the maximum age.
        byte[] expired = Frame(auth, token, DateTime.UtcNow - options.MaxMessageAge - TimeSpan.FromMinutes(1), JsonSerializer.Serialize(sent), sent);
        byte[] foreign = Frame(auth, auth.GenerateToken(), DateTime.UtcNow, JsonSerializer.Serialize(sent), sent);
        foreach (var frame in new[] { tampered, expired, foreign })
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => ThroughPipe(pipe => pipe.WriteAsync(frame).AsTask(), token));
    }

    /// <summary>
    /// The signature covers signedJson rather than the payload, so the caller decides what was
    /// signed.
    /// </summary>
    private static byte[] Frame(PipeAuthenticationService auth, string token, DateTime timestamp, string signedJson, WizardPipeResponse sent)
    {
        var message = new PipeMessage<WizardPipeResponse> { Payload = sent, Timestamp = timestamp };
        message.Signature = auth.SignMessage(message.GetSigningContent(signedJson), token);
        return message.ToBytes();
    }

    private static async Task<PipeMessage<WizardPipeResponse>> ThroughPipe(Func<PipeStream, Task> write, string token)
    {
        using var server = new AnonymousPipeServerStream(PipeDirection.Out);
        using var client = new AnonymousPipeClientStream(PipeDirection.In, server.ClientSafePipeHandle);
        await write(server);
        // Closing the write end ends the stream, so the reader sees the end of data instead of
        // waiting.
        server.Dispose();
        // A separate authentication service reads the message; only the token is shared.
        return await PipeMessageHelper.ReceiveMessageAsync<WizardPipeResponse>(client, token, new PipeAuthenticationService(), NamedPipeOptions.WizardDefaults(), CancellationToken.None);
    }

    [Fact]
    public async Task HelperRunsTheRequestedTasksAndAnswersThroughThePipe()
    {
        var auth = new PipeAuthenticationService();
        string token = auth.GenerateToken();
        // Only a power task whose choices change nothing can run safely here; a section that is
        // missing and an unknown identifier are skipped.
        var data = new WizardData { ComputerNameSettings = null!, DateTime = null!, NetworkSettingsList = null!, PowerConfig = new PowerSettings() };

        // The test plays the program's side of the pipe with the program's own message helper
        // (the ACL-secured server stream exists only on Windows).
        var options = NamedPipeOptions.WizardDefaults();
        // The pipe allows one instance and only the current user.
        using var pipe = new NamedPipeServerStream(options.PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        var response = Task.Run(async () =>
        {
            await pipe.WaitForConnectionAsync();
            await PipeMessageHelper.SendMessageAsync(pipe, new WizardPipeRequest { WizardData = data }, token, auth, options, CancellationToken.None);
            return (await PipeMessageHelper.ReceiveMessageAsync<WizardPipeResponse>(pipe, token, auth, options, CancellationToken.None)).Payload!;
        });
        // SetComputerNameTask has no section and "Unknown" is not a known task, so only
        // PowerSettingsTask yields a result.
        var results = await new WizardPipeClientService(auth).ExecuteTasksAsync(token, new List<string> { "SetComputerNameTask", "PowerSettingsTask", "Unknown" }, CancellationToken.None);

        var answer = await response;
        var result = Assert.Single(answer.TaskResults);
        Assert.Equal("PowerSettingsTask", result.TaskType);
        Assert.Equal(ZalroRia.Wizard.Interfaces.TaskState.Success, result.State);
        Assert.False(answer.HasErrors);
        Assert.Equal(result.TaskType, Assert.Single(results).TaskType);
    }
}
