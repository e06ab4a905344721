/*
 * Exposes a COM object, registered under the ProgId SalesforceApi, that lets a COM host configure
 * a Salesforce connection, test it, preview records and export them to a file. SetSettings must
 * run first. It parses the host's key=value string into sfSettings and serializes the same values
 * into the inherited JsonSettings. Each later call reads sfSettings.Version to pick either the
 * 2015 datasource or the backwards-compatible one, builds a fresh instance from JsonSettings, and
 * forwards its log and progress events to the base-class handlers. Exceptions inside the try
 * blocks are logged and turned into false, an empty string or a fixed message.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using BravaLor.Datasources.Salesforce;
using BravaLor.Datasources.Salesforce.RUS2015;
using BravaLor.Datasources.Exceptions;
using BravaLor.Datasources.BridelixComDll;
using Newtonsoft.Json;

namespace SalesforceDatasourceDll
{
    #region COM Exposure

    // Event Handler Delegate Declarations
    public delegate void LogEventHandler(string Log);
    /// <summary>
    /// Callback shape for progress, an export index plus a record count, matching
    /// ISalesforceApiEvents.OnProgress.
    /// </summary>
    public delegate void ProgressEventHandler(int ExportIndex, int RecordCount);

    // Event Declarations
    [ComVisible(true)]
    [Guid("4D432803-E786-4B33-94A7-70D68252D7C3")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface ISalesforceApiEvents
    {
        /// <summary>
        /// COM clients can sink these dispatch methods because the class lists this interface in
        /// ComSourceInterfaces, next to the base event interface.
        /// </summary>
        void OnProgress(int ExportIndex, int RecordCount);
        void OnLog(string Log);
    }

    #endregion COM Exposure

    /// <summary>
    /// Exposes central datasource API communication with Bridelix (via COM)
    /// </summary>
    [Guid("251557EF-B90D-4703-AE69-65D3047EA515")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    [ProgId("SalesforceApi")]
    [ComSourceInterfaces(typeof(BravaLor.Datasources.Interface.IDatasourceBridelixComDllEvents), typeof(ISalesforceApiEvents))]
    public class SalesforceDatasourceBackCompBridelixComDll : DatasourceBridelixComDll
    {
        /// <summary>
        /// Host-facing text that Test returns when credentials are rejected; the exception's own
        /// message only goes to the log.
        /// </summary>
        private const string MessageDatasourceNotAuthorizedException =
            "Not authorized. Please check the your credentials, token and soapUrl";

        private const string MessageDatasourceException =
            "A problem occured in the Salesforce datasource. Please re-install or update the software.";

        private const string MessageException =
            "An unexpected error occured while connecting to Salesforce webservice. Please re-install or update the software.";

        /// <summary>
        /// Set only by a successful SetSettings and read solely for its Version; the datasources
        /// receive JsonSettings instead. Before any successful SetSettings it is null, so reading
        /// Version throws NullReferenceException, which the generic catch logs.
        /// </summary>
        private SalesforceSettings sfSettings;

        /// <summary>
        /// Returns true only when the chosen datasource reports a successful write to aFileName; a
        /// false result or any exception is logged and yields false.
        /// </summary>
        public override bool ExportData(string aFileName)
        {
            try
            {
                fireLog("Start ExportData");

                bool result;
                
                // Exact, case-sensitive match: only "2015" selects the newer datasource, and an
                // absent version (stored as an empty string) or any other value, such as "v2015",
                // falls through to the backwards-compatible one.
                if (sfSettings.Version.Equals("2015"))
                {
                    // A new datasource is built on every call, and its events are subscribed
                    // before the export starts so its log and progress messages reach the host.
                    SalesforceDatasource salesforceDatasource = new SalesforceDatasource(this.JsonSettings);
                    salesforceDatasource.OnLog += datasource_OnLog;
                    salesforceDatasource.OnProgress += datasource_OnProgress;
                    fireLog("Get Export to file: \"" + aFileName + "\"");
                    result = salesforceDatasource.BridelixComDllToFile(aFileName);
                }
                else
                {
                    SalesforceBackwardsCompatibleDatasource backwardsCompDtasource = new SalesforceBackwardsCompatibleDatasource(this.JsonSettings);
                    backwardsCompDtasource.OnLog += datasource_OnLog;
                    backwardsCompDtasource.OnProgress += datasource_OnProgress;
                    fireLog("Get Export to file: \"" + aFileName + "\"");
                    result = backwardsCompDtasource.BridelixComDllToFile(aFileName);
                }

                if (!result)
                {
                    fireLog("Failed to export data to file: \"" + aFileName + "\".");
                }

                return result;
            }
            catch (DatasourceNotAuthorizedException ex)
            {
                // The narrower catches come first so the log names the kind of failure; after any
                // of them control falls through to return false.
                fireLog("DatasourceNotAuthorizedException while processing ExportData(): " + ex.Message);
            }
            catch (DatasourceException ex)
            {
                fireLog("DatasourceException while processing ExportData(): " + ex.Message);
            }
            catch (Exception ex)
            {
                fireLog("Exception while processing ExportData(): " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Passes aCount unchanged to the chosen datasource's BridelixComDllPreview and returns the
        /// text it produces.
        /// </summary>
        public override string RequestData(int aCount)
        {
            try
            {
                fireLog("Start RequestData");

                string result;

                if (sfSettings.Version.Equals("2015"))
                {
                    SalesforceDatasource salesforceDatasource = new SalesforceDatasource(this.JsonSettings);
                    salesforceDatasource.OnLog += datasource_OnLog;
                    salesforceDatasource.OnProgress += datasource_OnProgress;
                    this.fireLog("Get Preview.");
                    result = salesforceDatasource.BridelixComDllPreview(aCount);
                }
                else
                {
                    SalesforceBackwardsCompatibleDatasource backwardsCompDtasource = new SalesforceBackwardsCompatibleDatasource(this.JsonSettings);
                    backwardsCompDtasource.OnLog += datasource_OnLog;
                    backwardsCompDtasource.OnProgress += datasource_OnProgress;
                    this.fireLog("Get Preview.");
                    result = backwardsCompDtasource.BridelixComDllPreview(aCount);
                }


                // A null or empty preview only logs a warning and is returned as is, so a null can
                // reach the host; only an exception turns the result into String.Empty.
                if (string.IsNullOrEmpty(result))
                {
                    this.fireLog("Warning: Empty result.");
                }

                return result;
            }
            catch (DatasourceNotAuthorizedException ex)
            {
                this.fireLog("DatasourceNotAuthorizedException while processing RequestData(): " + ex.Message);
            }
            catch (DatasourceException ex)
            {
                this.fireLog("DatasourceException while processing RequestData(): " + ex.Message);
            }
            catch (Exception ex)
            {
                this.fireLog("Exception while processing RequestData(): " + ex.Message);
            }

            return String.Empty;
        }

        /// <summary>
        /// Expects comma-separated key=value pairs, such as "username=a,token=b". Keys are matched
        /// case-sensitively, so "soapurl" and "version" must be lower case. Parsing stops at the
        /// first bad item: a pair without '=', an empty item or a repeated key makes Add or the
        /// index throw. That lands in the catch, which leaves sfSettings and JsonSettings as they
        /// were. A value containing ',' is split; one containing '=' is kept whole.
        /// </summary>
        public override void SetSettings(string aSettings)
        {
            this.fireLog("SetSettings");

            try
            {
                Dictionary<string, string> settings = new Dictionary<string, string>();

                foreach (string temp in aSettings.Split(','))
                {
                    // Neither key nor value is trimmed, so "username = a" stores the key "username
                    // ", which the lookups below never match.
                    settings.Add(temp.Split(new[] { '=' }, 2)[0], temp.Split(new[] { '=' }, 2)[1]);
                }

                string username = string.Empty;
                string password = string.Empty;
                string token = string.Empty;
                string soapUrl = string.Empty;
                string version = string.Empty;

                // Keys left out default to empty strings, so every SalesforceSettings property set
                // here is non-null and Version.Equals later cannot fail on a missing version.
                if (settings.ContainsKey("username")) username = settings["username"];
                if (settings.ContainsKey("password")) password = settings["password"];
                if (settings.ContainsKey("token")) token = settings["token"];
                if (settings.ContainsKey("soapurl")) soapUrl = settings["soapurl"];
                if (settings.ContainsKey("version")) version = settings["version"];

				// Whether a token is set is shown only as "***"; username and password are left
				// out, while soapUrl is logged as given.
				this.fireLog("token=" + (string.IsNullOrEmpty(token) ? string.Empty : "***") + ", soapUrl=" + soapUrl);

                this.sfSettings = new SalesforceSettings()
                                      {
                                          UserName = username,
                                          Password = password,
                                          Token = token,
                                          SoapUrl = soapUrl,
                                          Version = version
                                      };

                // Serializing straight after building sfSettings keeps the two in step: the
                // Version dispatch reads one and the datasource constructors read the other.
                this.JsonSettings = JsonConvert.SerializeObject(this.sfSettings);

                this.fireLog("json: settings serialized");
            }
            catch (Exception)
            {
                this.fireLog("SetSettings failed, invalid settings");
            }
        }

        /// <summary>
        /// Returns an empty string when the check passes and one of the three fixed messages
        /// otherwise. Only OnLog is subscribed here, so progress events raised during Test are not
        /// forwarded.
        /// </summary>
        public override string Test()
        {
            string result = String.Empty;

            try
            {
                fireLog("Test");

                if (sfSettings.Version.Equals("2015"))
                {
                    SalesforceDatasource salesforceDatasource = new SalesforceDatasource(this.JsonSettings);
                    salesforceDatasource.OnLog += datasource_OnLog;
                    salesforceDatasource.Test();
                }
                else
                {
                    SalesforceBackwardsCompatibleDatasource backwardsCompDtasource = new SalesforceBackwardsCompatibleDatasource(this.JsonSettings);
                    backwardsCompDtasource.OnLog += datasource_OnLog;
                    backwardsCompDtasource.Test();
                }
            }
            catch (DatasourceNotAuthorizedException ex)
            {
                fireLog("DatasourceNotAuthorizedException while processing Test(): " + ex.Message);
                result = MessageDatasourceNotAuthorizedException;
            }
            catch (DatasourceException ex)
            {
                fireLog("DatasourceException while processing Test(): " + ex.Message);
                result = MessageDatasourceException;
            }
            catch (Exception ex)
            {
                fireLog("Exception while processing Test(): " + ex.Message);
                result = MessageException;
            }

            return result;
        }
    }
}
