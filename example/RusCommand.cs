/*
 * Drives SalesforceDatasource through the RUS2015 call order. "info" calls GetInfo with the
 * settings JSON without calling Initialize first. Every other command calls Initialize and prints
 * what it returns. "read" then calls PrepareForRead and GetTotalRecords, and calls ReadNextData in
 * portions until FinishedReading is set. FinalizeDatasource runs in the finally block on every
 * path, including info, usage errors and exceptions.
 */
using System;
using System.Linq;
using BravaLor.Datasources.Exceptions;
using BravaLor.Datasources.Salesforce.RUS2015;
using Newtonsoft.Json;

namespace Example
{
    /// <summary>
    /// rus "settings JSON" info | init | fields | read portion: the RUS2015 host's part, through
    /// 003's SalesforceDatasource. info prints the queryable objects; the others initialize first
    /// and print the echoed settings, the fields, or every record (PrepareForRead, GetTotalRecords,
    /// ReadNextData until FinishedReading). The datasource is finalized at the end.
    /// </summary>
    public static class RusCommand
    {
        public static int Run(string[] args)
        {
            var datasource = new SalesforceDatasource();
            try
            {
                if (args[2] == "info")
                {
                    // GetInfo's result must be a sequence of strings; anything else throws
                    // InvalidCastException, which is not caught here.
                    foreach (var name in (System.Collections.Generic.IEnumerable<string>)datasource.GetInfo(args[1]))
                        Console.WriteLine(name);
                    return 0;
                }
                Console.WriteLine("Settings: " + datasource.Initialize(args[1]));
                switch (args[2])
                {
                    case "init":
                        return 0;
                    case "fields":
                        foreach (var field in datasource.AutoCreateFields())
                            Console.WriteLine(field.Identifier + " " + field.FieldType);
                        return 0;
                    case "read":
                        datasource.PrepareForRead();
                        Console.WriteLine("Total: " + datasource.GetTotalRecords());
                        while (!datasource.FinishedReading)
                        {
                            // The portion size is parsed from args[3] on each pass. ToList reads
                            // the portion once, so the count and the printed records match. The
                            // loop ends only when ReadNextData leads FinishedReading to become
                            // true.
                            var portion = datasource.ReadNextData(int.Parse(args[3])).ToList();
                            Console.WriteLine("Portion of " + portion.Count);
                            portion.ForEach(record => Console.WriteLine(JsonConvert.SerializeObject(record)));
                        }
                        return 0;
                    default:
                        Console.Error.WriteLine("rus \"settings JSON\" info | init | fields | read <portion>");
                        return 2;
                }
            }
            catch (DatasourceNotAuthorizedException ex)
            {
                Console.WriteLine("Not authorized: " + ex.Message);
                return 1;
            }
            catch (DatasourceException ex)
            {
                Console.WriteLine("DatasourceException: " + ex.Message);
                return 1;
            }
            finally
            {
                datasource.FinalizeDatasource();
            }
        }
    }
}
