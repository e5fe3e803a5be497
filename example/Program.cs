// The example host: reads commands from standard input, or from the file named as the argument;
// --with-manuka loads the other avatar mod too.
using System;
using System.IO;
using System.Linq;
using Example;

var file = args.FirstOrDefault(a => a != "--with-manuka");
var input = file != null ? new StreamReader(file) : Console.In;
var host = new Host(Path.Combine(Directory.GetCurrentDirectory(), "config"), Console.Out, args.Contains("--with-manuka"));
string line;
while ((line = input.ReadLine()) != null && host.Execute(line)) { }
