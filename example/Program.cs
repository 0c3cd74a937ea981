// Does the host's part in loading the plug-in, as iikoFront would, on the stand-in host of stubs/Resto.Front.Api:
// sets up the host with a Jalrevex payment type, reads the plug-in's Manifest.xml, loads the dll it names,
// creates the class it names, prints the cashier's messages and the log, and disposes the plug-in.
using System;
using System.IO;
using System.Reflection;
using System.Xml.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Host;

var pluginFolder = Path.GetFullPath(args.Length > 0 ? args[0] : "src/Get.Front.Jalrevex/bin/Debug/net48");
var host = new FrontHost("Ресторан");
host.PaymentTypes.Add(new PaymentType { Name = "Jalrevex", PaymentSystemKey = "Jalrevex", IsActive = true });

var manifest = XElement.Load(Path.Combine(pluginFolder, "Manifest.xml"));
var assembly = Assembly.LoadFrom(Path.Combine(pluginFolder, (string)manifest.Element("FileName")));
var plugin = (IFrontPlugin)Activator.CreateInstance(assembly.GetType((string)manifest.Element("TypeName"), true));

Console.WriteLine("Messages:");
foreach (var message in host.Messages)
    Console.WriteLine("  " + message);
Console.WriteLine("Log:");
foreach (var line in host.LogLines)
    Console.WriteLine("  " + line);
plugin.Dispose();
