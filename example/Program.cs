// The example host: reads commands from standard input, or from the file named as the argument.
using System;
using System.IO;
using Example;

var input = args.Length > 0 ? new StreamReader(args[0]) : Console.In;
var host = new Host(Path.Combine(Directory.GetCurrentDirectory(), "config"), Console.Out);
string line;
while ((line = input.ReadLine()) != null && host.Execute(line)) { }
