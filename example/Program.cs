// Scans the devices of a monitoring document and prints the document filled in.
// Usage: dotnet run --project example -- <document.json> <wait in milliseconds>
using System;
using System.IO;
using Snmp;

string json = File.ReadAllText(args[0]);
Console.WriteLine(Api.scan(json, long.Parse(args[1])).Item2);
