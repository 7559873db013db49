/*
 * Integration tests that run SECS/GEM adapters over real loopback TCP. Each Peer builds a
 * conversion instance that pairs a SECS/GEM adapter with a Probe adapter: the Probe records what
 * the instance delivers to it and can answer back into the instance. Tests start the passive side
 * first, then inject a primary through the requesting Probe with DeliverAsync. DeliverAsync keeps
 * resending until the far Probe has recorded it, so the test does not race link setup. Ports come
 * from FreePort, so tests pick their own ports at run time.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using ProtocolConversion.Abstractions.Adapters;
using ProtocolConversion.Abstractions.Messages;
using ProtocolConversion.Core.Instances;
using Secs4Net;

namespace ProtocolConversion.Protocol.SecsGem.Tests;

public class SecsGemAdapterTests
{
    [Fact]
    public async Task SecondaryIsNotReportedWhenEmitSecondaryMessagesIsOff()
    {
        // Both peers share one port: the passive equipment listens on it and the active host
        // connects to it.
        var port = FreePort();
        var (equipment, answerer) = Peer("equipment", active: false, port, Answer);
        var (host, requester) = Peer("host", active: true, port, emitSecondaryMessages: false);
        await using var _ = equipment;
        await using var __ = host;
        await equipment.StartAsync();
        await host.StartAsync();

        // The equipment Probe answers the W primary, but the host adapter is built with
        // EmitSecondaryMessages off, so the reply never reaches the host's Probe.
        await DeliverAsync(requester, SecsMessageConverter.ToConversion(SecsMessageConverterTests.Sample()), answerer);

        Assert.Single(answerer.Received);
        Assert.Empty(requester.Received);
    }

    [Fact]
    public async Task PrimaryCrossesBridgeInstanceAndIsAnsweredBack()
    {
        // Topology: host (active) connects to the bridge's passive "host" adapter on hostPort, and
        // the bridge's active "equipment" adapter connects to the passive equipment peer on
        // equipmentPort. A primary therefore crosses two SECS links each way.
        int equipmentPort = FreePort(), hostPort = FreePort();
        var (equipment, answerer) = Peer("equipment", active: false, equipmentPort, Answer);
        var (host, requester) = Peer("host", active: true, hostPort);
        var bridge = new ConversionInstanceBuilder()
            .AddSecsGem("equipment", o => Configure(o, active: true, equipmentPort))
            .AddSecsGem("host", o => Configure(o, active: false, hostPort))
            .Build();
        await using var _ = equipment;
        await using var __ = bridge;
        await using var ___ = host;
        await equipment.StartAsync();
        await bridge.StartAsync();
        await host.StartAsync();
        var primary = SecsMessageConverter.ToConversion(SecsMessageConverterTests.Sample());

        await DeliverAsync(requester, primary, answerer);

        // 桥内的转发带着关联 ID 应答，两端的请求没有关联 ID 时以 MessageId 关联。
        Assert.Equal(primary.PayloadText, Assert.Single(answerer.Received).PayloadText);
        // The reply is Answer's echo, so S6F11 comes back as S6F12 with the same items and
        // therefore the same payload text.
        var secondary = Assert.Single(requester.Received);
        Assert.Equal("S6F12", secondary.GetHeader(SecsHeaders.SF));
        Assert.Equal(primary.PayloadText, secondary.PayloadText);
        Assert.Equal(primary.MessageId, secondary.CorrelationId);
        Assert.Equal(primary.MessageId.ToString(), secondary.GetHeader(SecsHeaders.MessageId));
    }

    [Fact]
    public async Task AdapterGuards()
    {
        var adapter = new SecsGemAdapter(new SecsGemAdapterOptions { IsActive = false, Port = FreePort() });
        // Sending before StartAsync is rejected with InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => adapter.SendAsync(new ConversionMessage()));

        await adapter.StartAsync();
        await adapter.StartAsync(); // 第二条连接会重复绑定端口而抛出。
        // Checks only that starting leaves ConnectionState off its default value and that stopping
        // returns it there.
        Assert.NotEqual(default, adapter.ConnectionState);
        await adapter.StopAsync();
        Assert.Equal(default, adapter.ConnectionState);

        // The first adapter is registered as "eq" but its options rename it to "other". Adding
        // "eq" again still throws, so the duplicate is caught under the name passed to AddSecsGem.
        var builder = new ConversionInstanceBuilder().AddSecsGem("eq", o => o.Name = "other");
        Assert.Throws<InvalidOperationException>(() => builder.AddSecsGem("eq"));
    }

    /// <summary>一个转换实例：SECS/GEM 适配器加一个记录并可应答的探针。</summary>
    private static (ConversionInstance Instance, Probe Probe) Peer(
        string name, bool active, int port, Func<ConversionMessage, ConversionMessage?>? answer = null, bool emitSecondaryMessages = true)
    {
        var probe = new Probe(answer);
        var instance = new ConversionInstanceBuilder()
            .AddSecsGem(name, o =>
            {
                Configure(o, active, port);
                o.EmitSecondaryMessages = emitSecondaryMessages;
            })
            .AddAdapter(probe)
            .Build();
        return (instance, probe);
    }

    /// <summary>
    /// The T3 and T5 options are set to small values, named after the HSMS reply and
    /// connect-separation timers.
    /// </summary>
    private static void Configure(SecsGemAdapterOptions options, bool active, int port)
    {
        options.IsActive = active;
        options.Port = port;
        options.T3 = 5;
        options.T5 = 1;
    }

    /// <summary>以同样的 S、回显的数据项和请求的 CorrelationId 应答需要应答的主消息。</summary>
    private static ConversionMessage? Answer(ConversionMessage message)
    {
        // A primary without W gets null, so the Probe records it and sends nothing back. For W,
        // the function is incremented, e.g. F11 becomes F12. The reply has no W, carries the
        // primary's item, and takes the incoming CorrelationId.
        var primary = SecsMessageConverter.ToSecsMessage(message);
        if (!primary.ReplyExpected)
        {
            return null;
        }

        var reply = SecsMessageConverter.ToConversion(new SecsMessage(primary.S, (byte)(primary.F + 1), false) { SecsItem = primary.SecsItem });
        reply.CorrelationId = message.CorrelationId;
        return reply;
    }

    /// <summary>链路 Selected 之前发送会失败（实例只记录），故重发直到对端收到。</summary>
    private static async Task DeliverAsync(Probe from, ConversionMessage message, Probe to)
    {
        // At most 100 tries, 100 ms apart (roughly 10 s). The loop stops as soon as the target has
        // a message and returns silently if it never does, which leaves failure to the asserts.
        for (var attempt = 0; attempt < 100 && to.Received.IsEmpty; attempt++)
        {
            await from.EmitAsync(message);
            await Task.Delay(100);
        }
    }

    private static int FreePort()
    {
        // Binding port 0 lets the OS choose a free loopback port. Stopping the listener releases
        // it so an adapter can bind it afterwards.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Start and stop do nothing. SendAsync is the instance delivering a message to this adapter,
    /// and EmitAsync injects a message as if this adapter had received it.
    /// </summary>
    private sealed class Probe(Func<ConversionMessage, ConversionMessage?>? answer) : ProtocolAdapterBase
    {
        /// <summary>
        /// DeliverAsync polls this queue while the instance enqueues into it.
        /// </summary>
        public ConcurrentQueue<ConversionMessage> Received { get; } = new();

        public override string Name => "probe";

        public override string Protocol => "test";

        public override AdapterRole Role => AdapterRole.Duplex;

        public override Task StartAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

        public override Task StopAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

        public override async Task SendAsync(ConversionMessage message, CancellationToken cancellationToken = default)
        {
            Received.Enqueue(message);
            // A non-null answer is raised back into the same instance as an incoming message,
            // which routes it toward the sender.
            if (answer?.Invoke(message) is { } reply)
            {
                await RaiseMessageReceivedAsync(reply, cancellationToken);
            }
        }

        public Task EmitAsync(ConversionMessage message) => RaiseMessageReceivedAsync(message, CancellationToken.None);
    }
}
