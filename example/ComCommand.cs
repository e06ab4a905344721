/*
 * Loads a COM datasource class by reflection and drives it as a COM host would. FindByProgId loads
 * the dlls in the program's folder and picks a concrete class whose ProgId attribute or full name
 * matches. Run creates an instance, hooks OnLog and OnProgress to console printers, and passes the
 * settings string to SetSettings. It then calls Test, RequestData or ExportData, as args[3]
 * chooses. Exit code 2 means bad usage or no class, 1 a failed test or export, and 0 success;
 * exceptions from the invoked methods leave Run.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Example
{
    /// <summary>
    /// com ProgId "settings" test | preview count | export file: the COM host's part. The class is
    /// found by its ProgId among the assemblies beside this program, as CreateObject would, and its
    /// OnLog and OnProgress events are printed.
    /// </summary>
    public static class ComCommand
    {
        public static int Run(string[] args)
        {
            var type = FindByProgId(args[1]);
            if (type == null)
            {
                Console.Error.WriteLine("No class with ProgId " + args[1]);
                return 2;
            }
            var instance = Activator.CreateInstance(type);
            // Subscribe does nothing when the class lacks the event, so classes without OnLog or
            // OnProgress still run.
            Subscribe(instance, "OnLog", nameof(PrintLog));
            Subscribe(instance, "OnProgress", nameof(PrintProgress));

            Call(instance, "SetSettings", args[2]);
            switch (args[3])
            {
                case "test":
                    var message = (string)Call(instance, "Test");
                    // Only an empty string counts as success; any other text, null included, is
                    // printed and gives exit code 1.
                    Console.WriteLine(message == "" ? "Test: OK" : "Test: " + message);
                    return message == "" ? 0 : 1;
                case "preview":
                    // The count comes from args[4]; text that is not an integer makes int.Parse
                    // throw FormatException out of Run. The result is printed through its
                    // ToString.
                    Console.WriteLine(Call(instance, "RequestData", int.Parse(args[4])));
                    return 0;
                case "export":
                    var written = (bool)Call(instance, "ExportData", args[4]);
                    Console.WriteLine("ExportData: " + written);
                    return written ? 0 : 1;
                default:
                    Console.Error.WriteLine("com ProgId \"settings\" test | preview <count> | export <file>");
                    return 2;
            }
        }

        /// <summary>
        /// Loading every dll first brings in assemblies that nothing references yet; files that are
        /// not .NET assemblies throw BadImageFormatException and are skipped. An assembly whose
        /// types partly fail to load still offers the types that did load. The first match in the
        /// AppDomain's assembly order wins.
        /// </summary>
        public static Type FindByProgId(string progId)
        {
            var folder = AppDomain.CurrentDomain.BaseDirectory;
            foreach (var file in Directory.GetFiles(folder, "*.dll"))
            {
                try { Assembly.LoadFrom(file); } catch (BadImageFormatException) { }
            }
            return AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(assembly => { try { return assembly.GetTypes(); } catch (ReflectionTypeLoadException ex) { return ex.Types.Where(t => t != null).ToArray(); } })
                .FirstOrDefault(t => t.IsClass && !t.IsAbstract &&
                    (t.GetCustomAttribute<ProgIdAttribute>()?.Value == progId || t.FullName == progId));
        }

        private static object Call(object instance, string method, params object[] arguments)
        {
            // The method is found by name alone, so an overloaded name throws
            // AmbiguousMatchException and a missing one leaves a null to call. A
            // TargetInvocationException is unwrapped so that callers see the method's own
            // exception.
            try { return instance.GetType().GetMethod(method).Invoke(instance, arguments); }
            catch (TargetInvocationException ex) { throw ex.InnerException; }
        }

        private static void Subscribe(object instance, string eventName, string handler)
        {
            var info = instance.GetType().GetEvent(eventName);
            // The handler is a private static method of this class, bound to the event's delegate
            // type. CreateDelegate throws when that type's signature differs from PrintLog(string)
            // or PrintProgress(int, int).
            info?.AddEventHandler(instance, Delegate.CreateDelegate(info.EventHandlerType, typeof(ComCommand).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Static)));
        }

        private static void PrintLog(string log) => Console.WriteLine("OnLog: " + log);

        private static void PrintProgress(int exportIndex, int recordCount) => Console.WriteLine("OnProgress: " + exportIndex + " of " + recordCount);
    }
}
