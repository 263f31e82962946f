/*
 * Turns Vtiger module records into flat phone rows, one row per phone field that has a value.
 * DatasourceInitialize checks the JSON settings and reduces the URL to an https server root.
 * DatasourcePrepareForRead resets the counters and starts an enumerator over the base class's
 * Endpoints. DatasourceReadNextData then pulls pages from the current endpoint and expands them,
 * by module name, into rows buffered in _data. It moves to the next endpoint when the base reports
 * FinishedReadingEndpoint and returns at most Portion rows per call. Endpoint progress events are
 * added onto totals carried over from earlier endpoints.
 */
using BravaLor.Datasources.RUS2015.Events;
using BravaLor.Datasources.RUS2015.Support;
using BravaLor.Datasources.Vtiger.RUS2015.Support;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace BravaLor.Datasources.Vtiger.RUS2015
{
    class VtigerSimpleDatasource : VtigerDatasourceBase
    {
        /// <summary>
        /// These identifiers are reported by DatasourceAutoCreateFields, and each one has the same
        /// name as a property on VtigerSimplePhoneRecord.
        /// </summary>
        private const string constIdentifier = "Identifier";
        private const string constDisplayName = "DisplayName";
        private const string constPhoneNumber = "PhoneNumber";
        private const string constPhoneLabel = "PhoneLabel";
        private const string constType = "Type";
        private const string constPopUpUri = "PopUpUri";

        VtigerSimpleDatasourceSettings _settings = null;

        /// <summary>
        /// Current is the endpoint being read. Both the module switch in DatasourceReadNextData and
        /// the progress handler read it, so it must be positioned before either runs.
        /// </summary>
        IEnumerator<VtigerEndpoint> _endpointEnumerator = null;
        /// <summary>
        /// Buffers expanded rows between calls, because one page can produce several rows per
        /// record: up to five for Contacts or Users.
        /// </summary>
        List<VtigerSimplePhoneRecord> _data = null;
        bool _endpointsDone = false;
        /// <summary>
        /// Last progress and total reported for the current endpoint by OnEndpointProgressInfo.
        /// </summary>
        int _endpointProgress = 0;
        int? _endpointTotalRecords = 0;

        /// <summary>
        /// Running sums for endpoints already started; progress reports add the current endpoint's
        /// values onto these.
        /// </summary>
        int _progress = 0;
        int? _totalRecords = 0;

        /// <summary>
        /// Deserializes the settings, validates them, rewrites the URL, and returns the normalized
        /// settings as JSON. Null or "null" JSON gives a null object and the first
        /// ArgumentException. A URL that UriBuilder cannot parse throws UriFormatException.
        /// </summary>
        protected override string DatasourceInitialize(string JsonDatasourceSettings, bool FullImport)
        {
            _settings = JsonConvert.DeserializeObject<VtigerSimpleDatasourceSettings>(JsonDatasourceSettings);

            //Argument validation
            if (_settings == null)
                throw new ArgumentException("Invalid settings");
            if (string.IsNullOrEmpty(_settings.Url))
                throw new ArgumentException("Invalid Vtiger URL");

            var urlBuilder = new UriBuilder(_settings.Url);
            urlBuilder.Scheme = "https";        //Always use HTTPS for login
            urlBuilder.Port = 443;              //Ensure default port (443) is used
            urlBuilder.Path = "";               //Make sure we don't have a pre-defined path - this is done internally
            urlBuilder.Query = "";              //Make sure we don't have a pre-defined query - this is done internally
            _settings.Url = urlBuilder.Uri.AbsoluteUri;

            // UserName and AccessKey are checked only after the URL has been normalized, so a bad
            // URL is reported first.
            if (string.IsNullOrEmpty(_settings.UserName))
                throw new ArgumentException("Invalid UserName");
            if (string.IsNullOrEmpty(_settings.AccessKey))
                throw new ArgumentException("Invalid AccessKey: Please log in to Vtiger and visit the MyPreferences section to obtain the access key.");

            //Prepare events
            OnEndpointProgressInfo += VtigerSimpleDatasource_OnEndpointProgressInfo;

            return JsonConvert.SerializeObject(_settings);
        }

        protected override IEnumerable<DatasourceField> DatasourceAutoCreateFields()
        {
            return createDatasourceFields();
        }

        protected override int DatasourceGetTotalRecords()
        {
            return -1;
        }

        protected override void DatasourcePrepareForPreview(int PreviewSize)
        {
            throw new NotImplementedException();
        }

        protected override void DatasourcePrepareForRead()
        {
            // A fresh buffer and zeroed counters make each read start from the first endpoint with
            // progress at zero.
            _data = new List<VtigerSimplePhoneRecord>();

            InitializeVtiger(_settings);

            //Endpoints                
            _endpointProgress = 0;
            _endpointTotalRecords = 0;
            _progress = 0;
            _totalRecords = 0;

            _endpointsDone = false;
            // The single MoveNext positions Current on the first endpoint before
            // initializeEndpoint and DatasourceReadNextData use it.
            _endpointEnumerator = Endpoints.GetEnumerator();
            _endpointEnumerator.MoveNext();

            initializeEndpoint(_endpointEnumerator.Current);
        }

        /// <summary>
        /// Keeps reading endpoint pages until the buffer holds at least Portion rows or every
        /// endpoint is exhausted, then hands out the oldest rows. Example: with Portion 100 and 130
        /// buffered, it returns 100 and keeps 30. With 40 buffered and endpoints done, it returns
        /// 40 and sets FinishedReading.
        /// </summary>
        protected override IEnumerable<object> DatasourceReadNextData(int Portion)
        {
            //Ensure we have place for the first endpoint call
            while (_data.Count < Portion && !_endpointsDone)
            {
                //Collect data from endpoint
                var collectedData = ReadNextDataFromEndpoint(Portion);

                //If result is not null => use it
                if (collectedData != null)
                {
                    //Fill datastore
                    switch (_endpointEnumerator.Current.Name)
                    {
                        case "Leads":
                            foreach (var record in collectedData)
                            {
                                addIfValidRecord(new VtigerLeadSimplePhoneRecord(record, "phone", _settings.Url, _endpointEnumerator.Current.ElementType));
                                addIfValidRecord(new VtigerLeadSimplePhoneRecord(record, "mobile", _settings.Url, _endpointEnumerator.Current.ElementType));
                                addIfValidRecord(new VtigerLeadSimplePhoneRecord(record, "fax", _settings.Url, _endpointEnumerator.Current.ElementType));
                            }
                            break;

                        case "Accounts":
                            foreach (var record in collectedData)
                            {
                                addIfValidRecord(new VtigerAccountSimplePhoneRecord(record, "phone", _settings.Url, _endpointEnumerator.Current.ElementType));
                                addIfValidRecord(new VtigerAccountSimplePhoneRecord(record, "otherphone", _settings.Url, _endpointEnumerator.Current.ElementType));
                                addIfValidRecord(new VtigerAccountSimplePhoneRecord(record, "fax", _settings.Url, _endpointEnumerator.Current.ElementType));
                            }
                            break;

                        case "Contacts":
                            foreach (var record in collectedData)
                            {
                                addIfValidRecord(new VtigerContactSimplePhoneRecord(record, "phone", _settings.Url, _endpointEnumerator.Current.ElementType));
                                addIfValidRecord(new VtigerContactSimplePhoneRecord(record, "mobile", _settings.Url, _endpointEnumerator.Current.ElementType));
                                addIfValidRecord(new VtigerContactSimplePhoneRecord(record, "homephone", _settings.Url, _endpointEnumerator.Current.ElementType));
                                addIfValidRecord(new VtigerContactSimplePhoneRecord(record, "otherphone", _settings.Url, _endpointEnumerator.Current.ElementType));
                                addIfValidRecord(new VtigerContactSimplePhoneRecord(record, "fax", _settings.Url, _endpointEnumerator.Current.ElementType));
                            }
                            break;

                        case "Vendors":
                            foreach (var record in collectedData)
                            {
                                addIfValidRecord(new VtigerVendorSimplePhoneRecord(record, "phone", _settings.Url, _endpointEnumerator.Current.ElementType));
                            }
                            break;

                        case "Users":
                            foreach (var record in collectedData)
                            {
                                addIfValidRecord(new VtigerUserSimplePhoneRecord(record, "phone_work", _settings.Url, _endpointEnumerator.Current.ElementType));
                                addIfValidRecord(new VtigerUserSimplePhoneRecord(record, "phone_mobile", _settings.Url, _endpointEnumerator.Current.ElementType));
                                addIfValidRecord(new VtigerUserSimplePhoneRecord(record, "phone_fax", _settings.Url, _endpointEnumerator.Current.ElementType));
                                addIfValidRecord(new VtigerUserSimplePhoneRecord(record, "phone_home", _settings.Url, _endpointEnumerator.Current.ElementType));
                                addIfValidRecord(new VtigerUserSimplePhoneRecord(record, "phone_other", _settings.Url, _endpointEnumerator.Current.ElementType));
                            }
                            break;
                    }
                }

                //If endpoint is done => move forward to the next one
                if (FinishedReadingEndpoint)
                    if (_endpointEnumerator.MoveNext())
                        initializeEndpoint(_endpointEnumerator.Current);
                    else
                        //...if no endpoints are remaining, then we're done
                        _endpointsDone = true;
            }

            //Determine number of records to return
            var currentAmount = _data.Count;
            var portionAmount = Portion;
            // Fewer rows than requested (or exactly Portion) means everything buffered is handed
            // out. Only when no endpoints remain does that mark the whole read finished; a count
            // equal to Portion with endpoints done also finishes.
            if (currentAmount <= Portion)
            {
                portionAmount = currentAmount;
                if (_endpointsDone)
                    FinishedReading = true;
            }

            // Copy from the front, then remove the same range, so rows leave in the order they
            // were added and the remainder waits for the next call.
            var dataBuffer = _data.GetRange(0, portionAmount);
            _data.RemoveRange(0, portionAmount);

            return dataBuffer;
        }

        protected override void DatasourceFinalize()
        {
            // Calls the base class cleanup and drops the buffer; a later read must call
            // DatasourcePrepareForRead again to get a new buffer.
            FinalizeVtiger();
            _data = null;
        }

        /// <summary>
        /// Stores the current endpoint's figures and reports combined totals. Example: earlier
        /// endpoints summed to 200 of 200, and the current one reports 50 of 120, giving 250 of
        /// 320. Because the totals are int?, a null TotalRecords makes the reported total null.
        /// </summary>
        void VtigerSimpleDatasource_OnEndpointProgressInfo(object sender, DatasourceEndpointProgressInfoEventArgs e)
        {
            _endpointProgress = e.Progress;
            _endpointTotalRecords = e.TotalRecords;

            var description = string.Format("Reading Data from {0}", _endpointEnumerator.Current.Name);
            var actualProgress = _progress + _endpointProgress;
            var totalRecords = _totalRecords + _endpointTotalRecords;

            fireProgressInfo(description, actualProgress, totalRecords);
        }

        /// <summary>
        /// Drops rows whose phone field is missing or empty, so a record with no phone numbers
        /// contributes nothing.
        /// </summary>
        void addIfValidRecord(VtigerSimplePhoneRecord record)
        {
            if (!string.IsNullOrEmpty(record.PhoneNumber))
                _data.Add(record);
        }

        private IEnumerable<DatasourceField> createDatasourceFields()
        {
            return new List<DatasourceField>
            {
                new DatasourceField { Identifier = constIdentifier, FieldLabel = constIdentifier, FieldType = DatasourceFieldType.Text },
                new DatasourceField { Identifier = constDisplayName, FieldLabel = constDisplayName, FieldType = DatasourceFieldType.LongText },
                new DatasourceField { Identifier = constType, FieldLabel = constType, FieldType = DatasourceFieldType.Text },
                new DatasourceField { Identifier = constPhoneNumber, FieldLabel = constPhoneNumber, FieldType = DatasourceFieldType.Phone },
                new DatasourceField { Identifier = constPhoneLabel, FieldLabel = constPhoneLabel, FieldType = DatasourceFieldType.Text },
                new DatasourceField { Identifier = constPopUpUri, FieldLabel = constPopUpUri, FieldType = DatasourceFieldType.Uri }
            };
        }

        /// <summary>
        /// Logs the endpoint and hands it to the base class. It then adds the endpoint figures last
        /// stored by the progress handler onto the running sums. On the first call from
        /// DatasourcePrepareForRead those figures are zero, so nothing is added.
        /// </summary>
        private void initializeEndpoint(VtigerEndpoint Endpoint)
        {
            fireLog(DatasourceLogLevel.All, string.Format("Read data from Endpoint \"{0}\"", Endpoint.Name));

            InitializeEndpoint(Endpoint);

            _progress = _progress + _endpointProgress;
            _totalRecords = _totalRecords + _endpointTotalRecords;
        }

        /// <summary>
        /// Builds DisplayName as salutation, first name and last name, each present part followed
        /// by a space except the last name. Example: "Mr.", "Ann", "Lee" gives "Mr. Ann Lee".
        /// DisplayName starts null, and concatenating onto null yields just the appended text.
        /// </summary>
        class VtigerLeadSimplePhoneRecord : VtigerSimplePhoneRecord
        {
            public VtigerLeadSimplePhoneRecord(JToken Lead, string PhoneKey, string ServerUrl, string Module) : base(Lead, PhoneKey, ServerUrl, Module)
            {
                var salutation = Lead[@"salutationtype"];
                if (salutation != null)
                    DisplayName += string.Format("{0} ", salutation.ToString());

                var firstName = Lead[@"firstname"];
                if (firstName != null)
                    DisplayName += string.Format("{0} ", firstName.ToString());

                var lastName = Lead[@"lastname"];
                if (lastName != null)
                    DisplayName += string.Format("{0}", lastName.ToString());

                Type = "Lead";
            }
        }

        class VtigerAccountSimplePhoneRecord : VtigerSimplePhoneRecord
        {
            /// <summary>
            /// The record must contain accountname; if it is absent, the indexer returns null and
            /// ToString throws NullReferenceException.
            /// </summary>
            public VtigerAccountSimplePhoneRecord(JToken Account, string PhoneKey, string ServerUrl, string Module) : base(Account, PhoneKey, ServerUrl, Module)
            {
                DisplayName = Account[@"accountname"].ToString();
                Type = "Account";
            }
        }

        class VtigerContactSimplePhoneRecord : VtigerSimplePhoneRecord
        {
            /// <summary>
            /// Builds DisplayName the same way as for leads: salutation, first name and last name,
            /// skipping any key the record lacks.
            /// </summary>
            public VtigerContactSimplePhoneRecord(JToken Contact, string PhoneKey, string ServerUrl, string Module) : base(Contact, PhoneKey, ServerUrl, Module)
            {
                var salutation = Contact[@"salutationtype"];
                if (salutation != null)
                    DisplayName += string.Format("{0} ", salutation.ToString());

                var firstName = Contact[@"firstname"];
                if (firstName != null)
                    DisplayName += string.Format("{0} ", firstName.ToString());

                var lastName = Contact[@"lastname"];
                if (lastName != null)
                    DisplayName += string.Format("{0}", lastName.ToString());

                Type = "Contact";
            }
        }

        class VtigerVendorSimplePhoneRecord : VtigerSimplePhoneRecord
        {
            /// <summary>
            /// The record must contain vendorname; if it is absent, ToString on the null token
            /// throws NullReferenceException.
            /// </summary>
            public VtigerVendorSimplePhoneRecord(JToken Vendor, string PhoneKey, string ServerUrl, string Module) : base(Vendor, PhoneKey, ServerUrl, Module)
            {
                DisplayName = Vendor[@"vendorname"].ToString();
                Type = "Vendor";
            }
        }

        class VtigerUserSimplePhoneRecord : VtigerSimplePhoneRecord
        {
            /// <summary>
            /// Users carry no salutation, so DisplayName is first_name followed by last_name.
            /// Example: "Ann" and "Lee" give "Ann Lee".
            /// </summary>
            public VtigerUserSimplePhoneRecord(JToken User, string PhoneKey, string ServerUrl, string Module) : base(User, PhoneKey, ServerUrl, Module)
            {
                var firstName = User[@"first_name"];
                if (firstName != null)
                    DisplayName += string.Format("{0} ", firstName.ToString());

                var lastName = User[@"last_name"];
                if (lastName != null)
                    DisplayName += string.Format("{0}", lastName.ToString());

                Type = "User";
            }
        }

        /// <summary>
        /// Shared row shape for every module. Identifier, phone data and PopUpUri are fixed at
        /// construction, while subclasses fill in DisplayName and Type.
        /// </summary>
        class VtigerSimplePhoneRecord
        {
            readonly string identifier;
            readonly string popUpUri;
            readonly string phoneLabel;
            readonly string phoneNumber;

            public VtigerSimplePhoneRecord(JToken Entity, string PhoneKey, string ServerUrl, string Module)
            {
                // Every entity must carry an id; the same value becomes the row identifier and the
                // source of the record number in PopUpUri.
                identifier = Entity[@"id"].ToString();
                phoneLabel = PhoneKey;
                // A missing phone key leaves phoneNumber null, which addIfValidRecord then filters
                // out.
                if (Entity[PhoneKey] != null)
                    phoneNumber = Entity[PhoneKey].ToString();

                //Prepare PopUpUri => <Server>/index.php?module=<Module>&view=Detail&record=<Id without Type prefix>
                var urlBuilder = new UriBuilder(ServerUrl);
                urlBuilder.Path = "index.php";
                // ServerUrl carries no query after settings normalization, so this starts from an
                // empty collection. Its ToString URL-encodes the values.
                var query = HttpUtility.ParseQueryString(urlBuilder.Query);
                query[@"module"] = Module;
                query[@"view"] = "Detail";

                int prefixPosition = identifier.IndexOf('x', 0);
                query[@"record"] = identifier.Remove(0, prefixPosition + 1);

                urlBuilder.Query = query.ToString();

                popUpUri = urlBuilder.Uri.AbsoluteUri;
            }

            public string Identifier
            {
                get
                {
                    return identifier;
                }
            }

            public string PhoneLabel
            {
                get
                {
                    return phoneLabel;
                }
            }

            /// <summary>
            /// Settable because subclass constructors fill these after the base constructor runs;
            /// both start null.
            /// </summary>
            public string DisplayName { get; set; }

            public string Type { get; set; }

            public string PhoneNumber
            {
                get
                {
                    return phoneNumber;
                }
            }

            public string PopUpUri
            {
                get
                {
                    return popUpUri;
                }
            }
        }
    }
}
