/*
 * Exposes a COM object under the ProgId Salesforce2015 that always talks to Salesforce through the
 * 2015 datasource, with no version switch. SetSettings parses the host's key=value string and
 * keeps the result only as serialized JSON in the inherited JsonSettings. ExportData, RequestData
 * and Test each build a new datasource from that JSON, forward its events to the base-class
 * handlers, and turn exceptions into log lines plus a false, empty or fixed-text result.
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
    /// <summary>
    /// Exposes central datasource API communication with Bridelix (via COM)
    /// </summary>
    [Guid("BB051563-48E4-49B3-BD46-37E900029EF4")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    [ProgId("Salesforce2015")]
    [ComSourceInterfaces(typeof(BravaLor.Datasources.Interface.IDatasourceBridelixComDllEvents))]
    public class SalesforceDatasourceBridelixComDll : DatasourceBridelixComDll
    {
        /// <summary>
        /// Fixed host-facing texts returned by Test, chosen by exception type; the exception's own
        /// message only goes to the log.
        /// </summary>
        private const string MessageDatasourceNotAuthorizedException =
            "Not authorized. Please check the your credentials, token and soapUrl";

        private const string MessageDatasourceException =
            "A problem occured in the Salesforce datasource. Please re-install or update the software.";

        private const string MessageException =
            "An unexpected error occured while connecting to Salesforce webservice. Please re-install or update the software.";



        /// <summary>
        /// Returns the datasource's own success flag for writing aFileName; when it reports false
        /// or throws, the failure is logged and false is returned.
        /// </summary>
        public override bool ExportData(string aFileName)
        {
            try
            {
                fireLog("Start ExportData");

                bool result;
                
                // JsonSettings is used as it stands; if SetSettings never succeeded, it still
                // holds whatever the base class set, and the datasource constructor decides what
                // happens with that.
                SalesforceDatasource salesforceDatasource = new SalesforceDatasource(this.JsonSettings);
                salesforceDatasource.OnLog += datasource_OnLog;
                salesforceDatasource.OnProgress += datasource_OnProgress;
                fireLog("Get Export to file: \"" + aFileName + "\"");
                result = salesforceDatasource.BridelixComDllToFile(aFileName);
                    

                if (!result)
                {
                    fireLog("Failed to export data to file: \"" + aFileName + "\".");
                }

                return result;
            }
            catch (DatasourceNotAuthorizedException ex)
            {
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

        public override string RequestData(int aCount)
        {
            try
            {
                fireLog("Start RequestData");

                string result;

                SalesforceDatasource salesforceDatasource = new SalesforceDatasource(this.JsonSettings);
                salesforceDatasource.OnLog += datasource_OnLog;
                salesforceDatasource.OnProgress += datasource_OnProgress;
                this.fireLog("Get Preview.");
                result = salesforceDatasource.BridelixComDllPreview(aCount);
                    


                // Null or empty previews are logged but returned unchanged; only an exception
                // turns the result into String.Empty.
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
        /// Parses comma-separated key=value items. "username=a,token=b=c" yields username "a" and
        /// token "b=c", because each item is split at its first '=' only. An item without '=', an
        /// empty item from a trailing comma, or a repeated key throws inside the loop, and the
        /// catch then leaves JsonSettings unchanged. Keys are case-sensitive and untrimmed.
        /// </summary>
        public override void SetSettings(string aSettings)
        {
            this.fireLog("SetSettings");

            try
            {
                Dictionary<string, string> settings = new Dictionary<string, string>();

                foreach (string temp in aSettings.Split(','))
                {
                    settings.Add(temp.Split(new[] { '=' }, 2)[0], temp.Split(new[] { '=' }, 2)[1]);
                }

                string username = string.Empty;
                string password = string.Empty;
                string token = string.Empty;
                string soapUrl = string.Empty;
                

                // Missing keys stay empty strings. A version key still parses into the dictionary
                // but is never read, since this class always uses the 2015 datasource.
                if (settings.ContainsKey("username")) username = settings["username"];
                if (settings.ContainsKey("password")) password = settings["password"];
                if (settings.ContainsKey("token")) token = settings["token"];
                if (settings.ContainsKey("soapurl")) soapUrl = settings["soapurl"];
               
				// Token presence is shown only as "***"; soapUrl is logged as given and
				// credentials are omitted.
				this.fireLog("token=" + (string.IsNullOrEmpty(token) ? string.Empty : "***") + ", soapUrl=" + soapUrl);

                // Local object: no copy is kept on the instance, so the JSON string below is the
                // only stored form of the settings, and its Version is left at the
                // SalesforceSettings default.
                var sfSettings = new SalesforceSettings()
                                      {
                                          UserName = username,
                                          Password = password,
                                          Token = token,
                                          SoapUrl = soapUrl
                                      };

                this.JsonSettings = JsonConvert.SerializeObject(sfSettings);

                this.fireLog("json: settings serialized");
            }
            catch (Exception)
            {
                this.fireLog("SetSettings failed, invalid settings");
            }
        }

        /// <summary>
        /// An empty string means the connection check passed; otherwise one of the three constants
        /// is returned, picked by exception type. Only OnLog is subscribed, so progress events
        /// raised during Test are not forwarded.
        /// </summary>
        public override string Test()
        {
            string result = String.Empty;

            try
            {
                fireLog("Test");

                SalesforceDatasource salesforceDatasource = new SalesforceDatasource(this.JsonSettings);
                salesforceDatasource.OnLog += datasource_OnLog;
                salesforceDatasource.Test();
                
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
