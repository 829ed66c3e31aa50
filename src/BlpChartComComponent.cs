/*
 * Wraps a COM chart control, assigned through blpCompCtrl, that creates a chart under a mnemonic
 * chosen from the property array and then pulls its state. Sync calls follow one pattern: set a
 * TaskCompletionSource field, call the control, and block until the matching event completes it or
 * the timeout passes. Created, pulled and pushed events with no pending source are passed to the
 * host through chartSignalEvent on the thread pool, tagged with ChartGuid. A successful create
 * also writes ChartGuid to the control's UserData. A deleted component is disconnected before the
 * host is told.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;

using NLog;


namespace Talrotro.OfficeTools.BChartLib
{
    public class BlpChartComComponent
    {
        private static readonly Logger LOGGER = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Set by Create and read by CreateComponentWithPropertiesSync, so Create must run first
        /// for each chart.
        /// </summary>
        private string ChartMnemonic = null;
        private BlpCompXLib.BlpCompCtrl _blpCompCtrl;
        /// <summary>
        /// Each assignment adds the four handlers to the new control without detaching them from
        /// any previous one; assigning null throws when the handlers are added.
        /// </summary>
        public BlpCompXLib.BlpCompCtrl blpCompCtrl
        {
            get { return _blpCompCtrl; }
            set
            {
                _blpCompCtrl = value;
                _blpCompCtrl.ComponentCreated += blpCompCtrl_ComponentCreated;
                _blpCompCtrl.PropertiesPulled += blpCompCtrl_PropertiesPulled;
                _blpCompCtrl.PropertiesPushed += blpCompCtrl_PropertiesPushed;
                _blpCompCtrl.DeleteComponent += blpCompCtrl_DeleteComponent;
            }
        }

        /// <summary>
        /// Pulled in full after each synchronous create and by the parameterless UpdateState.
        /// </summary>
        private string[] SupportedProperties = new string[]
        {
            "ChartId",
            "PrimarySecurity",
            "Shortcut",
            "Periodicity",
            "StartDate",
            "EndDate",
            "Lines",
            "ChartType",
            "Theme",
            "Title",
            "Securities",
            "Fields",
            "owner_uuid",
            "AutoLinkSameSecurities",
            "Errors"
        };

        /// <summary>
        /// One pending waiter per event kind: a sync method sets it before calling the control and
        /// clears it on return, and the matching handler completes it, or signals the host when it
        /// is null.
        /// </summary>
        private TaskCompletionSource<string> _tcsCreated = null;
        private TaskCompletionSource<string> _tcsPropPulled = null;
        private TaskCompletionSource<string> _tcsPropPushed = null;

        /// <summary>
        /// Sent with every host signal and stored as the control's UserData after a successful
        /// create.
        /// </summary>
        public string ChartGuid { get; set; }

        /// <summary>
        /// Host callback receiving an action name ("ChartCreated", "PropertiesPulled",
        /// "PropertiesPushed" or "ChartDeleted") and ChartGuid.
        /// </summary>
        public delegate void chartSignal(string actionName, string guid);
        /// <summary>
        /// A public field, so assigning it replaces any earlier host callback rather than adding to
        /// it.
        /// </summary>
        public chartSignal chartSignalEvent = null;

        private void blpCompCtrl_ComponentCreated()
        {
            try
            {
                // Completes a pending sync create; otherwise the host is told a chart was created,
                // without pulling properties first.
                if (_tcsCreated != null)
                {
                    _tcsCreated.TrySetResult("ComponentCreated");
                }
                else if (chartSignalEvent != null)
                {
                    // Task.Run runs the host callback on a thread-pool thread, so a slow
                    // handler cannot hold up the control's event thread. Handlers must do their
                    // own marshalling back to the UI thread.
                    Task.Run(() => chartSignalEvent?.Invoke("ChartCreated",ChartGuid));
                }
            }
            catch (Exception ex)
            {
                LOGGER.ErrorException("Exception has been caught in BlpCompxControlAdapter::axBlpCompCtrl_ComponentCreated(). Exception details:", ex);
                if (_tcsCreated != null)
                {
                    _tcsCreated.TrySetException(ex);
                }
            }
        }

        private void blpCompCtrl_PropertiesPulled()
        {
            try
            {
                if (_tcsPropPulled != null)
                {
                    _tcsPropPulled.TrySetResult("PropertiesPulled");
                }
                else
                {
                    // Unsolicited pulls are logged and forwarded to the host on the thread pool.
                    LOGGER.Info("unsolicited PropertiesPulled Event called");
                    if (chartSignalEvent != null) Task.Run(() => chartSignalEvent?.Invoke("PropertiesPulled",ChartGuid));
                }

            }
            catch (Exception ex)
            {
                LOGGER.ErrorException("Exception has been caught in BlpCompxControlAdapter::axBlpCompCtrl_PropertiesPulled(). Exception details:", ex);
                if (_tcsPropPulled != null)
                {
                    _tcsPropPulled.TrySetException(ex);
                }
            }
        }

        private void blpCompCtrl_PropertiesPushed()
        {
            try
            {
                if (_tcsPropPushed != null)
                {
                    _tcsPropPushed.TrySetResult("PropertiesPushed");
                }
                else
                {
                    // Unlike the ActiveX wrapper, this class also forwards unsolicited pushes to
                    // the host.
                    LOGGER.Info("unsolicited PropertiesPushed Event called");
                    if (chartSignalEvent != null) Task.Run(() => chartSignalEvent?.Invoke("PropertiesPushed",ChartGuid));
                }
            }
            catch (Exception ex)
            {
                LOGGER.ErrorException("Exception has been caught in BlpCompxControlAdapter::blpCompCtrl_PropertiesPushed(). Exception details:", ex);
                if (_tcsPropPushed != null)
                {
                    _tcsPropPushed.TrySetException(ex);
                }
            }
        }

        private void blpCompCtrl_DeleteComponent()
        {
            // Disconnect runs before the signal is queued, so the host handles ChartDeleted after
            // the control has been disconnected.
            DisconnectComponent();
            if (chartSignalEvent != null) Task.Run(() => chartSignalEvent?.Invoke("ChartDeleted",ChartGuid));
        }

        /// <summary>
        /// Only an array with more than two entries, whose first entry is not "NewChart" and whose
        /// second is "TalrotroGCChart", picks the "TalrotroGCChart" mnemonic. Anything else,
        /// including a two-entry array, falls back to "BCHART". The whole array is passed on
        /// unchanged.
        /// </summary>
        public bool Create(object[] props, int timeout)
        {
            // The as casts make non-string entries compare as null instead of throwing, e.g. {5,
            // "TalrotroGCChart", x} picks "TalrotroGCChart"; a null array throws on Length outside
            // any try.
            if (props.Length > 2 && props[0] as string != "NewChart" && props[1] as string == "TalrotroGCChart" )
            {
                ChartMnemonic = "TalrotroGCChart";
              
            }
            else
            {
                ChartMnemonic = "BCHART";
            }
            
            
            return CreateComponentWithPropertiesSync(props, timeout);
        }

        public object GetProperty(string name)
        {
            // Reading "Lines" first runs a full synchronous pull that blocks up to 10 seconds, so
            // the value is current; names are not translated here.
            if (name == "Lines") UpdateState();
            object ret = null;
            try
            {
                LOGGER.Trace("GetProperty called:PropertyName -"+name);
                ret = blpCompCtrl?.GetProperty(name);
            }
            catch (Exception ex)
            {
                LOGGER.ErrorException("Exception has been caught in BlpChartComponent::GetProperty(). Exception details:", ex);
            }
            return ret;
        }
        /// <summary>
        /// Fire-and-forget. A failure, including a missing control, is logged and faults any
        /// pending push waiter, so its sync call returns false at once.
        /// </summary>
        public void SetProperties(object Prop)
        {
            try
            {
                blpCompCtrl.SetProperties(Prop);
            }
            catch (Exception ex)
            {
                LOGGER.ErrorException("Exception has been caught in BlpChartComponent::SetProperties(). Exception details:", ex);
                if (_tcsPropPushed != null)
                {
                    _tcsPropPushed.TrySetException(ex);
                }
            }
        }
        /// <summary>
        /// Same failure handling as SetProperties.
        /// </summary>
        public void SetProperty(string name, object value)
        {
            try
            {
                blpCompCtrl.SetProperty(name, value);
            }
            catch (Exception ex)
            {
                LOGGER.ErrorException("Exception has been caught in BlpChartComponent::SetProperty(). Exception details:", ex);
                if (_tcsPropPushed != null)
                {
                    _tcsPropPushed.TrySetException(ex);
                }
            }
        }
        /// <summary>
        /// Returns true when PropertiesPushed arrives within timeout; a timeout, a faulted waiter
        /// or a COM failure gives false.
        /// </summary>
        public bool SetPropertieSync(object prop, int timeout)
        {
            bool ret = false;
            try
            {
                this._tcsPropPushed = new TaskCompletionSource<string>("PropertiesPushed");
                Task<string> task1 = _tcsPropPushed.Task;

                blpCompCtrl.SetProperties(prop);

                task1.Wait(timeout);
                
                if (task1.IsCompleted)
                {
                    var result = task1.Result;
                    LOGGER.Trace("SetPropertieSync Complete");
                    ret = true;
                }
                else
                {
                    LOGGER.Error("SetPropertieSync timed out.");
                    ret = false;
                }
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                LOGGER.Error("COM exception has been caught in BlpChartComComponent::SetPropertieSync(). Exception details:", ex.Message);
                ret = false;
            }
            catch (Exception ex)
            {
                LOGGER.ErrorException("Exception has been caught in BlpChartComComponent::SetPropertieSync(). Exception details:", ex);
                ret = false;
            }
            this._tcsPropPushed = null;
            return ret;
        }
        /// <summary>
        /// Single-property form of SetPropertieSync, with no default timeout.
        /// </summary>
        public bool SetPropertySync(string name,object value,int timeout)
        {
            bool ret = false;
            try
            {
                this._tcsPropPushed = new TaskCompletionSource<string>("PropertiesPushed");
                Task<string> task1 = _tcsPropPushed.Task;

                blpCompCtrl.SetProperty(name, value);

                task1.Wait(timeout);
                if (task1.IsCompleted)
                {
                    ret = true;
                    LOGGER.Trace("SetPropertySync Complete For : "+name.ToString() );
                }
                else
                {
                    ret = false;
                    LOGGER.Error("SetPropertySync timed out.");
                }
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                ret = false;
                LOGGER.Error("COM exception has been caught in BlpChartComComponent::SetPropertySync(). Exception details:", ex.Message);
            }
            catch (Exception ex)
            {
                ret = false;
                LOGGER.ErrorException("Exception has been caught in BlpChartComComponent::SetPropertySync(). Exception details:", ex);
            }
            this._tcsPropPushed = null;
            return ret;
        }
        /// <summary>
        /// While this waits, PropertiesPulled completes the source instead of signalling the host.
        /// </summary>
        public bool PulledPropertySync(string[] name,int timeout)
        {
            bool ret = false;
            try
            {
                this._tcsPropPulled = new TaskCompletionSource<string>("PropertiesPulled");
                Task<string> task1 = _tcsPropPulled.Task;

                blpCompCtrl.PullProperties(name);

                task1.Wait(timeout);
                if (task1.IsCompleted)
                {
                    ret = true;
                    LOGGER.Trace("PulledPropertySync Complete");
                }
                else
                {
                    ret = false;
                    LOGGER.Error("PulledPropertySync timed out.");
                }
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                ret = false;
                LOGGER.Error("COM exception has been caught in BlpChartComComponent::PulledPropertySync(). Exception details:", ex.Message);
            }
            catch (Exception ex)
            {
                ret = false;
                LOGGER.ErrorException("Exception has been caught in BlpChartComComponent::PulledPropertySync(). Exception details:", ex);
            }
            this._tcsPropPulled = null;
            return ret;
        }

        /// <summary>
        /// Unlike the other members, Freeze and UpdateComponent let control exceptions through
        /// uncaught.
        /// </summary>
        public int Freeze
        {
            set { if (blpCompCtrl != null) blpCompCtrl.FreezeComponent = value; }
        }
        public void UpdateComponent()
        {
            if (blpCompCtrl != null) { blpCompCtrl.UpdateComponent(); }
        }

        /// <summary>
        /// Returns null when there is no control or the read throws.
        /// </summary>
        public object GetUserData()
        {
            object data = null;
            try
            {
                data = blpCompCtrl?.UserData;
            }
            catch (Exception ex)
            {
                LOGGER.ErrorException("Exception has been caught in BlpCompxControlAdapter::GetUserData(). Exception details:", ex);
            }
            return data;
        }
        public void SetUserData(object p)
        {
            if( blpCompCtrl !=null) blpCompCtrl.UserData =p;
        }

        /// <summary>
        /// 0 when no control is attached; otherwise the control's own value.
        /// </summary>
        public int IsComponentCreated {
            get {
                 if ( blpCompCtrl == null) return 0;
                    return blpCompCtrl.IsComponentCreated();
                }
        }
        /// <summary>
        /// Both waits use the full timeout, so a timeout of 5000 can block about 10 seconds in
        /// total.
        /// </summary>
        private bool CreateComponentWithPropertiesSync(object props, int timeout)
        {
            bool ret = false;
            try
            {
                this._tcsCreated = new TaskCompletionSource<string>("CreateComponent");
                Task<string> task1 = _tcsCreated.Task;

                blpCompCtrl.CreateComponentWithProperties(ChartMnemonic, props);

                task1.Wait(timeout);
                if (task1.IsCompleted)
                {
                    // UserData is set before the pull, so the control carries ChartGuid even if
                    // the pull then times out.
                    blpCompCtrl.UserData = ChartGuid;
                   ret = PulledPropertySync(SupportedProperties, timeout);
                    LOGGER.Trace("CreateComponentWithProperties Complete");
                }
                else
                {
                    // props may be null or not an object array here; the logging helper then
                    // writes nothing for it.
                    LOGGER.Error("CreateComponentWithProperties timed out waiting for ComponentCreated response. " + StringDumpArray(props as object[]));
                    ret = false;
                }
            }
            catch (Exception ex)
            {
                LOGGER.ErrorException("Exception has been caught in BlpChartComComponent::CreateComponentWithPropertiesSync(). Exception details:", ex);
                ret = false;
            }
            this._tcsCreated = null;
            return ret;
        }

        /// <summary>
        /// Both overloads block up to 10 seconds and discard the outcome.
        /// </summary>
        public void UpdateState()
        {
            if (blpCompCtrl != null) PulledPropertySync(SupportedProperties, 10000); 
        }
        public void UpdateState(string[] Properties)
        {
            if (blpCompCtrl != null )PulledPropertySync(Properties, 10000);
        }

        /// <summary>
        /// A missing control only logs a warning; disconnect failures are logged and not rethrown.
        /// </summary>
        private void DisconnectComponent()
        {
            if (blpCompCtrl == null)
            {
                LOGGER.Warn("DisconnectComponents(). AxBlpCompxCtrl is null or invalid.");
                return;
            }
            try
            {
                LOGGER.Trace("Entered DisconnectComponents().");
                blpCompCtrl.Disconnect();
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                LOGGER.Error("COM exception has been caught in BlpCompxControlAdapter::DisconnectComponents(). Exception details:", ex.Message);
            }
            catch (Exception ex)
            {
                LOGGER.ErrorException("Exception has been caught in BlpCompxControlAdapter::DisconnectComponents(). Exception details:", ex);
            }
        }
    
        /// <summary>
        /// Concatenates entries with no separator and empty text for nulls, e.g. {"A", null, 3}
        /// gives "A3".
        /// </summary>
        private string StringDumpArray(object[] arr)
        {
            return string.Join("", Array.ConvertAll(arr ?? new object[0], o => o != null ? o.ToString() : ""));
        }
    }

    
}
