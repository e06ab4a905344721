namespace BravaLor.Datasources.Salesforce.RUS2015
{
    using BravaLor.Datasources.RUS2015.Support;
    using BravaLor.Datasources.Support;
    using System.Collections.Generic;
    using System.Linq;

    public abstract partial class SalesforceDatasourceBase
    {
        /// <summary>
        /// The phone numbers of one Salesforce object, for the COM path. It signs in and runs its
        /// query when first read; each non-empty phone field (a field typed Integer) of a row gives
        /// one record. The endpoints of a datasource share its query state, which works because
        /// Datasource drains them one after the other; once finished, an endpoint no longer reads it.
        /// </summary>
        protected class SalesforceObjectEndpoint : DatasourceEndpoint
        {
            private readonly SalesforceDatasourceBase _datasource;
            private readonly SalesforceSoapLogin _login;
            private readonly string _sObjectName;
            private IEnumerable<DatasourceField> _fields;

            public SalesforceObjectEndpoint(SalesforceDatasourceBase Datasource, SalesforceSoapLogin Login, string SObjectName)
            {
                _datasource = Datasource;
                _login = Login;
                _sObjectName = SObjectName;
            }

            public override string ToString()
            {
                return _sObjectName;
            }

            protected override int? TestData()
            {
                _datasource.Login(_login.UserName, _login.Password, _login.Token, _login.SoapUrl);
                return _datasource.SalesforceObjectRecordCount(_sObjectName);
            }

            protected override void ReadNextNumberReplicationData(int Portion)
            {
                if (_fields == null)
                {
                    _datasource.Login(_login.UserName, _login.Password, _login.Token, _login.SoapUrl);
                    _fields = _datasource.InitializeSalesforceObject(_sObjectName);
                }
                // Rows are read until the portion is filled or the object is read to its end, so a
                // portion of rows without phone numbers does not end the endpoint early.
                while (!ExportCompleted && UnprocessedRecords.Count < Portion)
                {
                    foreach (Dictionary<string, string> row in _datasource.ReadNextDataFromSalesforceObject(Portion, _fields))
                    {
                        foreach (DatasourceField phone in _fields.Where(f => f.FieldType == DatasourceFieldType.Integer && !string.IsNullOrEmpty(row[f.Identifier])))
                        {
                            UnprocessedRecords.Add(new NumberReplicationDataRecord
                            {
                                PhoneNumber = row[phone.Identifier],
                                PhoneLabel = phone.Identifier,
                                Identifier = row["Id"],
                                DisplayName = row["Name"],
                                Type = _sObjectName
                            });
                        }
                    }
                    ExportCompleted = _datasource.FinishedReadingEndpoint;
                }
            }

            protected override void ReadNextJsonReplicationData(int Portion)
            {
                throw new System.NotImplementedException();
            }
        }
    }
}
