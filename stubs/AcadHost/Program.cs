// The host program (not AutoCAD): loads zenroZo.dll like NETLOAD, starts its ExtensionApplication,
// then reads commands from a script file (or standard input) and runs them; Terminate at the end.
using System.Reflection;
using System.Text;
using Autodesk.AutoCAD.Hosting;

Console.OutputEncoding = Encoding.UTF8;
var dll = Path.Combine(AppContext.BaseDirectory, "zenroZo.dll");
Host.Load(Assembly.LoadFrom(dll));
using (var input = args.Length > 0 ? new StreamReader(args[0], Encoding.UTF8) : Console.In)
    Host.Run(input);
Host.Terminate();
