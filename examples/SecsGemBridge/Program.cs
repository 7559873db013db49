/*
 * Parses four arguments, builds one conversion instance with two SECS/GEM adapters that share a
 * Debug-level console logger, starts it, waits for Ctrl+C, then stops it. Leaving scope disposes
 * the instance first and the logger factory after it.
 */
using Microsoft.Extensions.Logging;
using ProtocolConversion.Core.Instances;
using ProtocolConversion.Protocol.SecsGem;

// 宿主的角色：把设备（Active 连接）与主机（Passive 监听）接入同一个转换实例，运行到 Ctrl+C。
if (args.Length != 4 || !int.TryParse(args[1], out var equipmentPort) || !int.TryParse(args[3], out var hostPort))
{
    Console.Error.WriteLine("用法：SecsGemBridge <设备地址> <设备端口> <监听地址> <监听端口>");
    return 1;
}

using var loggerFactory = LoggerFactory.Create(logging => logging.AddConsole().SetMinimumLevel(LogLevel.Debug));
var logger = loggerFactory.CreateLogger<SecsGemAdapter>();
await using var instance = new ConversionInstanceBuilder()
    .AddSecsGem("equipment", o => (o.IsActive, o.IpAddress, o.Port) = (true, args[0], equipmentPort), logger)
    .AddSecsGem("host", o => (o.IsActive, o.IpAddress, o.Port) = (false, args[2], hostPort), logger)
    .Build(loggerFactory.CreateLogger<ConversionInstance>());

using var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) =>
{
    // Cancelling the default termination lets execution continue past the delay, so StopAsync
    // still runs.
    e.Cancel = true;
    stop.Cancel();
};

await instance.StartAsync();
// The delay ends only through cancellation; ContinueWith absorbs the resulting cancellation so
// this await completes normally.
await Task.Delay(Timeout.Infinite, stop.Token).ContinueWith(_ => { }, TaskScheduler.Default);
await instance.StopAsync();
return 0;
