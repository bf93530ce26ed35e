// Stand-in for SQL Server: starts the TDS stand-in on 127.0.0.1 and serves until stopped.
using SqlServerStandIn;

int port = args.Length > 0 ? int.Parse(args[0]) : 1433;
using var server = TdsServer.Start(port);
Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{server.Port}");
var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.Set();
stop.Wait();
