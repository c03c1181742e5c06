// Makes the Windows build of Microsoft.WindowsDesktop.App loadable on Linux, as ../../README.md says:
// each assembly is rewritten as plain IL, PresentationCore's module initialiser (DirectWrite) is emptied,
// WindowsBase does not ask Windows whether to trace and makes a Dispatcher without a message window,
// and the framework is written to <dotnet root>/shared/Microsoft.WindowsDesktop.App/<version>/.
// Usage: WpfRuntime <package folder> <dotnet root> <version>; the marker file names the rewrite (build/test.sh reinstalls an older one).
using System.Text.Json.Nodes;
using Mono.Cecil;
using Mono.Cecil.Cil;

var (package, dotnetRoot, version) = (args[0], args[1], args[2]);
const string Marker = "welverix-rewrite", Rewrite = "2";
var source = Path.Combine(package, "runtimes", "win-x64", "lib", "net10.0");
var target = Path.Combine(dotnetRoot, "shared", "Microsoft.WindowsDesktop.App", version);
var staging = target + ".tmp-" + Environment.ProcessId;
Directory.CreateDirectory(staging);

var resolver = new DefaultAssemblyResolver();
resolver.AddSearchDirectory(source);
foreach (var file in Directory.GetFiles(source, "*.dll"))
{
    var output = Path.Combine(staging, Path.GetFileName(file));
    try
    {
        using var module = ModuleDefinition.ReadModule(file, new ReaderParameters { AssemblyResolver = resolver });
        module.Attributes = ModuleAttributes.ILOnly;
        module.Architecture = TargetArchitecture.I386;
        if (Path.GetFileName(file) == "PresentationCore.dll")
        {
            var cctor = module.GetType("<Module>").Methods.FirstOrDefault(m => m.Name == ".cctor");
            if (cctor != null)
            {
                cctor.Body.Instructions.Clear();
                cctor.Body.ExceptionHandlers.Clear();
                cctor.Body.Variables.Clear();
                cctor.Body.Instructions.Add(Instruction.Create(OpCodes.Ret));
            }
        }
        if (Path.GetFileName(file) == "WindowsBase.dll")
        {
            // WPF asks the Windows registry and debugger whether to trace; Linux has neither: tracing stays off.
            var traceCheck = module.GetType("MS.Internal.AvTrace").Methods.First(m => m.Name == "ShouldCreateTraceSources");
            traceCheck.Body.Instructions.Clear();
            traceCheck.Body.ExceptionHandlers.Clear();
            traceCheck.Body.Variables.Clear();
            traceCheck.Body.Instructions.Add(Instruction.Create(OpCodes.Ldc_I4_0));
            traceCheck.Body.Instructions.Add(Instruction.Create(OpCodes.Ret));
            // A Dispatcher (so a DispatcherTimer) is made without Windows' message window: its message id is 0, no window is made.
            var dispatcher = module.GetType("System.Windows.Threading.Dispatcher");
            var register = dispatcher.Methods.First(m => m.Name == ".cctor").Body.Instructions
                .First(i => i.Operand is MethodReference { Name: "RegisterWindowMessage" });
            (register.Previous.OpCode, register.Previous.Operand, register.OpCode, register.Operand) = (OpCodes.Nop, null, OpCodes.Ldc_I4_0, null);
            var body = dispatcher.Methods.First(m => m.IsConstructor && !m.IsStatic && !m.HasParameters).Body.Instructions;
            var from = body.IndexOf(body.First(i => i.Operand is MethodReference { DeclaringType.Name: "MessageOnlyHwndWrapper" })) - 1;
            var to = body.IndexOf(body.First(i => i.Operand is MethodReference { Name: "AddHook" }));
            for (var i = from; i <= to; i++)
                (body[i].OpCode, body[i].Operand) = (OpCodes.Nop, null);
        }
        module.Write(output);
    }
    catch (BadImageFormatException)
    {
        File.Copy(file, output, true); // a native library: copied as it is, never loaded here
    }
}

var name = "Microsoft.WindowsDesktop.App";
File.Copy(Path.Combine(source, name + ".runtimeconfig.json"), Path.Combine(staging, name + ".runtimeconfig.json"), true);
var deps = JsonNode.Parse(File.ReadAllText(Path.Combine(source, name + ".deps.json")))!.AsObject();
const string netcore = ".NETCoreApp,Version=v10.0";
deps["runtimeTarget"]!["name"] = netcore;
var targets = deps["targets"]!.AsObject();
var only = targets.First(t => t.Value!.AsObject().Count > 0);
var libraries = only.Value!.AsObject();
foreach (var key in targets.Select(t => t.Key).ToList())
    targets.Remove(key);
foreach (var library in libraries)
    library.Value!.AsObject().Remove("native");
targets[netcore] = libraries;
File.WriteAllText(Path.Combine(staging, name + ".deps.json"), deps.ToJsonString(new() { WriteIndented = true }));

File.WriteAllText(Path.Combine(staging, Marker), Rewrite);
var old = target + ".old-" + Environment.ProcessId;
if (Directory.Exists(target))
    Directory.Move(target, old); // swapped in by renames, as tests elsewhere may be loading it
Directory.Move(staging, target);
if (Directory.Exists(old))
    Directory.Delete(old, true);
Console.WriteLine($"WPF runtime {version} installed in {target}");
