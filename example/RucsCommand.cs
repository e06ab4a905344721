/*
 * Hosts a RUCS2017 datasource found by type name. Run checks the arguments, creates the
 * datasource, and sets IntegrationGuid and the OnLog and OnProgress printers. It then calls
 * Initialize with settings that are either given inline or read from a file. Next comes either one
 * GetInfo call or GetFields followed by every batch from GetData. An exception gives exit code 1
 * with its message. After a full read, Failed decides the exit code.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BravaLor.Datasource2;
using Newtonsoft.Json;

namespace Example
{
    /// <summary>
    /// rucs TypeName settings [integrationId] | rucs TypeName settings info key [integrationId]: the
    /// RUCS2017 host's part. The TDatasourceBase subclass is found by its name among the assemblies
    /// beside this program; settings are JSON or a file holding it. It initializes the datasource and
    /// prints the fields, every row and Failed, or GetInfo's answer; OnLog and OnProgress are printed.
    /// </summary>
    public static class RucsCommand
    {
        public static int Run(string[] args)
        {
            // Type and settings are required. With "info", the key at args[4] is required too; for
            // example, "rucs T s info" has four arguments and gets the usage text.
            if (args.Length < 3 || (args.Length > 3 && args[3] == "info" && args.Length < 5))
            {
                Console.Error.WriteLine("rucs <TypeName> <settings JSON or file> [integration id] | info <key> [integration id]");
                return 2;
            }
            var type = FindDatasource(args[1]);
            if (type == null)
            {
                Console.Error.WriteLine("No RUCS2017 datasource named " + args[1]);
                return 2;
            }
            bool info = args.Length > 3 && args[3] == "info";
            var datasource = (TDatasourceBase)Activator.CreateInstance(type);
            // The integration id is args[3] in a plain run and args[5] with "info". For example,
            // "rucs T s abc" sets "abc", and "rucs T s info k g" sets "g". When it is absent the
            // id is empty.
            datasource.IntegrationGuid = args.Length > (info ? 5 : 3) ? args[info ? 5 : 3] : "";
            datasource.OnLog += (sender, level, message) => Console.WriteLine("OnLog: " + level + " " + message);
            // A null total prints as "?".
            datasource.OnProgress += (sender, status, index, total) => Console.WriteLine("OnProgress: " + status + " " + index + " of " + (total?.ToString() ?? "?"));

            // An argument naming an existing file is read as the settings; any other argument is
            // passed on as the JSON text itself.
            var settings = File.Exists(args[2]) ? File.ReadAllText(args[2]) : args[2];
            try
            {
                datasource.Initialize(settings);
                Console.WriteLine("Initialized: " + datasource.Caption);
                if (info)
                {
                    Console.WriteLine(JsonConvert.SerializeObject(datasource.GetInfo(args[4]), Formatting.Indented));
                    return 0;
                }
                Console.WriteLine("Fields: " + string.Join(", ", datasource.GetFields().Select(f => f.Identifier + " (" + f.FieldType + ")")));
                int count = 0;
                // GetData yields batches; each row is printed as JSON, and the batch sizes are
                // summed for the row count.
                foreach (var batch in datasource.GetData(new TDatasourceDataRequest()))
                {
                    foreach (var row in batch)
                        Console.WriteLine(JsonConvert.SerializeObject(row));
                    count += batch.Count;
                }
                Console.WriteLine("Rows: " + count);
            }
            catch (Exception ex)
            {
                // Failures in Initialize, GetInfo, GetFields or GetData end here with exit code 1,
                // and Failed is not printed.
                Console.WriteLine("Error: " + ex.Message);
                return 1;
            }
            // A read can finish without an exception and still set Failed, which gives exit code
            // 1.
            Console.WriteLine("Failed: " + datasource.Failed);
            return datasource.Failed ? 1 : 0;
        }

        /// <summary>
        /// Loads assemblies the same way as ComCommand.FindByProgId. IsSubclassOf leaves out
        /// TDatasourceBase itself, and either the short or the full type name matches.
        /// </summary>
        public static Type FindDatasource(string name)
        {
            foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll"))
            {
                try { Assembly.LoadFrom(file); } catch (BadImageFormatException) { }
            }
            return AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(assembly => { try { return assembly.GetTypes(); } catch (ReflectionTypeLoadException ex) { return ex.Types.Where(t => t != null).ToArray(); } })
                .FirstOrDefault(t => t.IsSubclassOf(typeof(TDatasourceBase)) && !t.IsAbstract && (t.Name == name || t.FullName == name));
        }
    }
}
