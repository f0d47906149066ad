// Stand-in for tmRest, the outside program that tmTrigger ends at its start and starts after its
// hour: it says that it started, then waits until it is ended.
using System;
using System.Threading;

Console.WriteLine("tmRest started");
Thread.Sleep(Timeout.Infinite);
