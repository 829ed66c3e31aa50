/*
 * Wraps an ActiveX chart control so callers can create a chart, push and pull its properties, and
 * learn when it is created or deleted. Each synchronous method stores a TaskCompletionSource in a
 * field and calls the control. It then blocks until the matching control event completes the
 * source or the timeout passes, and clears the field. The created and pulled handlers act on their
 * own when no source is pending. After an async Create, ComponentCreated triggers a state pull,
 * and that unsolicited PropertiesPulled moves _state from New to Created and raises
 * ComponentCreated on the thread pool. Caller property names are translated to control names for
 * reads.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;

using AxBlpCompXLib;
using NLog;

namespace Talrotro.OfficeTools.BChartLib
{
    /// <summary>
    /// Values start at 1 and count up in declared order, so WEEKLY is 2, INTRA_1_MIN is 7 and
    /// INTRA_CUSTOM is 18; inserting or reordering members shifts every later number.
    /// </summary>
    public enum ChartPeriodicity
    {
        DAILY = 1,
        WEEKLY,
        MONTHLY,
        QUARTERLY,
        YEARLY,
        SEMI_ANNUALLY,
        INTRA_1_MIN,
        INTRA_3_MIN,
        INTRA_5_MIN,
        INTRA_10_MIN,
        INTRA_15_MIN,
        INTRA_30_MIN,
        INTRA_60_MIN,
        INTRA_120_MIN,
        INTRA_180_MIN,
        INTRA_240_MIN,
        TICK,
        INTRA_CUSTOM
    }
    /// <summary>
    /// In this class only New and Created are assigned: each create call resets to New, and the
    /// first unsolicited PropertiesPulled moves it to Created.
    /// </summary>
    enum ComponentState
    {
        New,
        Created,
        Reloading,
        ExportingFile,
        PropertyUpdate,
        ApplyingTheme
    }
    /// <summary>
    /// Payload for ComponentCreated and ComponentDestroyed; both are raised with RCode 0, and Value
    /// and Error stay null.
    /// </summary>
    public class BlpChartCallbackArgs : EventArgs
    {
        public object Value { get; set; }
        public int RCode { get; set; }
        public string Error { get; set; }
    }

    /// <summary>
    /// Signature shared by the two public lifecycle events of BlpChartAxComponent.
    /// </summary>
    public delegate void ChartEventHandler(object sender, BlpChartCallbackArgs args);

    public class BlpChartAxComponent
    {
        private static readonly Logger LOGGER = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Names in the control's own spelling, pulled after a synchronous create or load and by
        /// GetState; they are not the caller names that GetBlpPropertyName accepts.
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

        //SetProperties to Complete
        private TaskCompletionSource<string> _tcsPropPushed = null;

        /// <summary>
        /// Like _tcsPropPushed, each field holds at most one pending waiter: a sync method sets it
        /// before calling the control and nulls it on return, and the handler completes it when
        /// non-null. A second overlapping call of the same kind replaces the field, so the first
        /// call's task can then only end by timeout.
        /// </summary>
        private TaskCompletionSource<string> _tcsCreated = null;
        private TaskCompletionSource<string> _tcsPropPulled = null;

        /// <summary>
        /// Both events are raised through Task.Run on a thread-pool thread, so subscribers must
        /// marshal to the UI thread themselves.
        /// </summary>
        public event ChartEventHandler ComponentCreated;
        public event ChartEventHandler ComponentDestroyed;

        /// <summary>
        /// Read only by the PropertiesPulled handler, where New means ComponentCreated has not yet
        /// been raised for the current create.
        /// </summary>
        private ComponentState _state = ComponentState.New;

        AxBlpCompCtrl _blpCompCtrl = null;
        /// <summary>
        /// Hooks the four control events that the sync methods and lifecycle events rely on; a null
        /// control throws at the first subscription.
        /// </summary>
        public BlpChartAxComponent(AxBlpCompCtrl blpCompCtrl)
        {
            this._blpCompCtrl = blpCompCtrl;
            _blpCompCtrl.ComponentCreated += _blpCompCtrl_ComponentCreated;
            _blpCompCtrl.PropertiesPulled += _blpCompCtrl_PropertiesPulled;
            _blpCompCtrl.PropertiesPushed += _blpCompCtrl_PropertiesPushed;
            _blpCompCtrl.DeleteComponent += _blpCompCtrl_DeleteComponent;
        }

        
        /// <summary>
        /// Casting throws unless prop is an object array with at least two entries. For the
        /// "TalrotroGCChart" case the first two entries are stripped before the array is sent, e.g.
        /// a 6-entry array becomes 4 entries.
        /// </summary>
        public bool CreateSync(object prop, int timeout = 35000)
        {
            if(_blpCompCtrl == null)
            {
                return false;
            }
            // Resetting to New lets the next unsolicited PropertiesPulled raise ComponentCreated
            // again for this chart.
            _state = ComponentState.New;
            string ChartMnemonic = "BCHART";
            
            // A first entry of "NewChart" keeps BCHART and the full array even when the second
            // entry is "TalrotroGCChart".
            if ((string)((object[])prop)[0] != "NewChart" && (string)((object[])prop)[1] == "TalrotroGCChart")
            {
                int size = ((object[])prop).Length - 2;
                object[] copy = new object[size];
                Array.Copy((object[])prop, 2, copy, 0, size);

                ChartMnemonic = "TalrotroGCChart";
                prop = copy;
            }
            // True only when both the created event and the follow-up property pull arrive, each
            // within timeout.
            return CreateComponentWithPropertiesSync(ChartMnemonic, prop, timeout);
        }
        /// <summary>
        /// Async counterpart of CreateSync: it returns once the request is sent. The control's
        /// ComponentCreated then triggers GetState, and the resulting PropertiesPulled raises this
        /// class's ComponentCreated. Bad array shapes throw inside the try and yield false.
        /// </summary>
        public bool Create(object prop)
        {
            try
            {
                if (_blpCompCtrl == null)
                {
                    return false;
                }
                _state = ComponentState.New;
                string ChartMnemonic = "BCHART";

                if ((string)((object[])prop)[0] != "NewChart" && (string)((object[])prop)[1] == "TalrotroGCChart")
                {
                    int size = ((object[])prop).Length - 2;
                    object[] copy = new object[size];
                    Array.Copy((object[])prop, 2, copy, 0, size);

                    ChartMnemonic = "TalrotroGCChart";
                    prop = copy;
                }
                _blpCompCtrl.CreateComponentWithProperties(ChartMnemonic, prop);
            }
            catch (System.Exception ex)
            {
                LOGGER.ErrorException("Exception has been caught in BlpChartComponent::CreateComponentWithPropertiesSync(). Exception details:", ex);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Each wait gets the full timeout, so with the default 35000 the call can block about 70
        /// seconds: 35 for ComponentCreated and 35 for the property pull.
        /// </summary>
        private bool CreateComponentWithPropertiesSync(string ChartMnemonic, object props, int timeout)
        {
            bool ret = false;
            try
            {
                // The source is set before the control is called, so a ComponentCreated event
                // arriving after the request finds it and does not take the unsolicited path.
                this._tcsCreated = new TaskCompletionSource<string>("CreateComponent");
                Task<string> task1 = _tcsCreated.Task;

                _blpCompCtrl.CreateComponentWithProperties(ChartMnemonic, props);

                // Wait returns false on timeout rather than throwing; if a handler faulted the
                // source, Wait throws an AggregateException, which the catch below turns into
                // false.
                task1.Wait(timeout);
                if (task1.IsCompleted)
                {
                    ret = PulledPropertySync(SupportedProperties, timeout);
                }
                else
                {
                    ret = false;
                    LOGGER.Error("CreateComponentWithProperties timed out waiting for ComponentCreated response. " + StringDumpArray(props as object[]));
                }
            }
            catch (Exception ex)
            {
                ret = false;
                LOGGER.ErrorException("Exception has been caught in BlpChartComponent::CreateComponentWithPropertiesSync(). Exception details:", ex);
            }
            // With the field cleared, later ComponentCreated events take the unsolicited path,
            // which pulls state through GetState.
            this._tcsCreated = null;
            return ret;
        }
        /// <summary>
        /// Joins entries with no separator and writes nulls as empty text; a null array gives an
        /// empty string, e.g. {"A", null, 3} gives "A3".
        /// </summary>
        private string StringDumpArray(object[] arr)
        {
            return string.Join("", Array.ConvertAll(arr ?? new object[0], o => o != null ? o.ToString(): ""));
        }
        public void UpdateState( string[] Properties)
        {
            // Blocks up to 10 seconds for the pull and discards whether it succeeded.
            if (_blpCompCtrl!=null) PulledPropertySync(Properties, 10000);
        }
        /// <summary>
        /// While this waits, the resulting PropertiesPulled completes _tcsPropPulled instead of
        /// advancing _state or raising ComponentCreated.
        /// </summary>
        public bool PulledPropertySync(string[] name, int timeout)
        {
            bool ret = false;
            try
            {
                this._tcsPropPulled = new TaskCompletionSource<string>("PropertiesPulled");
                Task<string> task1 = _tcsPropPulled.Task;

                _blpCompCtrl.PullProperties(name);

                task1.Wait(timeout);
                if (task1.IsCompleted)
                {
                    ret = true;
                    LOGGER.Trace("PullPropertySync complete : ");
                }
                else
                {
                    ret = false;
                    LOGGER.Error("PullPropertySync timed out.");
                }
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                ret = false;
                LOGGER.Error("COM exception has been caught in BlpChartComponent::PulledPropertySync(). Exception details:", ex.Message);
            }
            catch (Exception ex)
            {
                ret = false;
                LOGGER.ErrorException("Exception has been caught in BlpChartComponent::PulledPropertySync(). Exception details:", ex);
            }
            this._tcsPropPulled = null;
            return ret;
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

                _blpCompCtrl.SetProperties(prop);

                task1.Wait(timeout);
                
                if(task1.IsCompleted)
                {
                    var result = task1.Result;
                    LOGGER.Trace("SetPropertieSync Complete");
                    ret = true;
                }
                else
                {
                    LOGGER.Error("SetPropertieSync timed out.");
                    ret =  false;
                }
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                LOGGER.Error("COM exception has been caught in BlpChartComponent::SetPropertieSync(). Exception details:", ex.Message);
                ret = false;
            }
            catch (Exception ex)
            {
                LOGGER.ErrorException("Exception has been caught in BlpChartComponent::SetPropertieSync(). Exception details:", ex);
                ret =  false;
            }
            this._tcsPropPushed = null;
            return ret;

        }
        /// <summary>
        /// Fire-and-forget pull. With no pending pull source, the PropertiesPulled that follows
        /// takes the unsolicited branch, which is how an async Create ends up raising
        /// ComponentCreated.
        /// </summary>
        public void GetState()
        {
            try
            {
                if(_blpCompCtrl != null)
                    _blpCompCtrl.PullProperties(SupportedProperties);
            }
            catch(Exception ex)
            {
                LOGGER.ErrorException("Exception has been caught in BlpChartComponent::GetState. Exception details:", ex);
            }
        }
        /// <summary>
        /// Write-only; the value goes straight to the control's FreezeComponent, and failures are
        /// logged, not thrown.
        /// </summary>
        public int Freeze
        {
            set {
                try
                    {
                        if (_blpCompCtrl != null) _blpCompCtrl.FreezeComponent = value;
                    }
                    catch (Exception ex)
                    {
                        LOGGER.ErrorException("Exception has been caught in BlpChartComponent::Freeze. Exception details:", ex);
                    }
            }
        }
        public void UpdateComponent()
        {
            try
            {
                if (_blpCompCtrl != null) _blpCompCtrl.UpdateComponent();
            }
            catch (Exception ex)
            {
                LOGGER.ErrorException("Exception has been caught in BlpChartComponent::UpdateComponent. Exception details:", ex);
            }
        }
        public object GetProperty(string name)
        {
            // Translates the caller name first, so "chart_title" reads "Title"; returns null when
            // there is no control or the read throws.
            string mName = GetBlpPropertyName(name);
            object ret = null;
            try
            {
                LOGGER.Trace("GetProperty called:PropertyName -" + mName);
                ret = _blpCompCtrl?.GetProperty(mName);
            }
            catch(Exception ex)
            {
                LOGGER.ErrorException("Exception has been caught in BlpChartComponent::GetProperty(). Exception details:", ex);
            }
            return ret;
        }
        /// <summary>
        /// The name is passed through untranslated, unlike GetProperty, so callers use control
        /// names such as "Title". A failure also faults any pending push waiter, so that sync call
        /// ends at once instead of waiting out its timeout.
        /// </summary>
        public void SetProperty(string name,object value)
        {
            try
            {
                LOGGER.Trace("SetProperty called:PropertyName -" + name);
                _blpCompCtrl.SetProperty(name, value);
            }
            catch(System.Exception ex)
            {
                LOGGER.ErrorException("Exception has been caught in BlpChartComponent::SetProperty(). Exception details:", ex);
                if (_tcsPropPushed != null)
                {
                    _tcsPropPushed.TrySetException(ex);
                }
            }
        }
        /// <summary>
        /// Same failure handling as SetProperty; the array is logged first as concatenated text.
        /// </summary>
        public void SetProperties(object value)
        {
            try
            {
                LOGGER.Trace("SetProperties called" + StringDumpArray(value as object[]));
                _blpCompCtrl.SetProperties(value);
            }
            catch(System.Exception ex)
            {
                LOGGER.ErrorException("Exception has been caught in BlpChartComponent::SetProperties(). Exception details:", ex);
                if(_tcsPropPushed != null)
                {
                    _tcsPropPushed.TrySetException(ex);
                }
            }
        }

        /// <summary>
        /// Pushes the array, then on PropertiesPushed pulls SupportedProperties with the same
        /// timeout, so the default 3500 allows about 7 seconds in total.
        /// </summary>
        public bool LoadGChart(object value,int timeout = 3500)
        {
            bool ret = false;
            try
            {
                this._tcsPropPushed = new TaskCompletionSource<string>("PropertiesPushed");
                Task<string> task1 = _tcsPropPushed.Task;

                _blpCompCtrl.SetProperties(value);

                task1.Wait(timeout);
                if (task1.IsCompleted)
                {
                    ret = PulledPropertySync(SupportedProperties, timeout); 
                }
                else
                {
                    LOGGER.Error("LoadGChart timed out.");
                    ret = false;     
                }             
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                LOGGER.Error("COM exception has been caught in BlpCompxControlAdapter::LoadGChart(). Exception details:", ex.Message);
                ret = false;
            }
            catch (System.Exception ex)
            {
                LOGGER.ErrorException("Exception has been caught in BlpCompxControlAdapter::LoadGChart(). Exception details:", ex);
                ret = false;
            }
            this._tcsPropPushed = null;
            return ret;
        }
        /// <summary>
        /// Waits up to 3500 ms by default and logs the completion string, which the handler sets to
        /// "PropertiesPushed".
        /// </summary>
        public bool SetPropertySync(string name, object value, int timeout = 3500)
        {
            bool ret = false;
            try
            {
                this._tcsPropPushed = new TaskCompletionSource<string>("PropertiesPushed");
                Task<string> task1 = _tcsPropPushed.Task;


                _blpCompCtrl.SetProperty(name, value);

                task1.Wait(timeout);
                if (task1.IsCompleted)
                {
                    LOGGER.Trace("SetPropertySync result cookie: " + task1.Result);
                    ret = true;
                }
                else
                {
                    LOGGER.Error("SetPropertySync timed out For Property {0}.", name);
                    ret = false;
                }
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                LOGGER.Error("COM exception has been caught in BlpCompxControlAdapter::SetPropertySync(). Exception details:", ex.Message);
                ret = false;
            }
            catch (System.Exception ex)
            {
                LOGGER.ErrorException("Exception has been caught in BlpCompxControlAdapter::SetPropertySync(). Exception details:", ex);
                ret = false;
            }
            this._tcsPropPushed = null;
            return ret;
        }

        /// <summary>
        /// Same push-and-wait as the overload above, with a 35000 ms default wait.
        /// </summary>
        public bool SetPropertySync(string name, object value, ref object returnObjects, int timeout = 35000)
        {
            bool ret = false;
            try
            {
                this._tcsPropPushed = new TaskCompletionSource<string>("PropertiesPushed");
                Task<string> task1 = _tcsPropPushed.Task;

                _blpCompCtrl.SetProperty(name, value);

                task1.Wait(timeout);
                if (task1.IsCompleted)
                {
                    LOGGER.Trace("SetPropertySync Complete: "+name.ToString());
                    ret = true;
                }
                else
                {
                    LOGGER.Error("SetPropertySync timed out for Property{0}.", name);
                    ret = false;
                }
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                LOGGER.Error("COM exception has been caught in BlpCompxControlAdapter::SetPropertySync(). Exception details:", ex.Message);
                ret = false;
            }
            catch (System.Exception ex)
            {
                LOGGER.ErrorException("Exception has been caught in BlpCompxControlAdapter::SetPropertySync(). Exception details:", ex);
                ret = false;
            }
            this._tcsPropPushed = null;
            return ret;

        }
        /// <summary>
        /// Unknown names pass through unchanged, including names already in control spelling such
        /// as "Lines". "themeId" and "themeUuid" map to names outside SupportedProperties, so the
        /// standard pull does not refresh them.
        /// </summary>
        public string GetBlpPropertyName(string name)
        {
            string mName = null;
            switch (name)
            {
                case "chart_number":
                    mName = "ChartId";
                    break;
                case "chart_title":
                    mName = "Title";
                    break;
                case "start_date":
                    mName = "StartDate";
                    break;
                case "end_date":
                    mName = "EndDate";
                    break;
                case "periodicity":
                    mName = "Periodicity";
                    break;
                case "owners_uuid":
                    mName = "owner_uuid";
                    break;
                case "security_fields":
                    mName = "Fields";
                    break;
                case "securities":
                    mName = "Securities";
                    break;
                case "AutoLinkSameSecurities":
                    mName = "AutoLinkSameSecurities";
                    break;
                case "themeId":
                    mName = "theme_id";
                    break;
                case "themeUuid":
                    mName = "owner_id";
                    break;
                case "theme_override":
                    mName = "Theme";
                    break;
                default:
                    mName = name;
                    break;
            }

            return mName;
        }
        //Events
        void _blpCompCtrl_ComponentCreated(object sender, EventArgs e)
        {
            try
            {
                
                // Only a pending sync create is released here; for an async Create the state is
                // pulled instead, which later leads to ComponentCreated being raised.
                if (_tcsCreated != null)
                {
                    _tcsCreated.TrySetResult("ComponentCreated");
                }
                else
                {
                    GetState();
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

        void _blpCompCtrl_PropertiesPulled(object sender, EventArgs e)
        {
            try
            {
                if (_tcsPropPulled != null)
                {
                    _tcsPropPulled.TrySetResult("PropertiesPulled");
                }
                else
                {
                    // _state moves from New to Created before the event is queued, so only the
                    // first unsolicited pull after a create raises it; later ones just log.
                    if (_state == ComponentState.New)
                    {
                        _state = ComponentState.Created;
                        // Task.Run raises the event on a thread-pool thread, so subscribers do not
                        // run inside the control's event callback.
                        Task.Run(() => ComponentCreated?.Invoke
                            (
                                this,
                                new BlpChartCallbackArgs { RCode = 0, Error = null, Value = null }
                            ));
                    }
                    LOGGER.Trace("Received Properties Pulled Event");
                }

            }
            catch (Exception ex)
            {
                LOGGER.ErrorException("Exception has been caught in BlpCompxControlAdapter::axBlpCompCtrl_ComponentCreated(). Exception details:", ex);
                if (_tcsPropPulled != null)
                {
                    _tcsPropPulled.TrySetException(ex);
                }
            }
        }

        void _blpCompCtrl_PropertiesPushed(object sender, EventArgs e)
        {
            try
            {
                // Only a waiting push is completed; pushes with no waiter are dropped without
                // logging.
                if (_tcsPropPushed != null)
                {
                    _tcsPropPushed.TrySetResult("PropertiesPushed");
                }
            }
            catch (Exception ex)
            {
                LOGGER.ErrorException("Exception has been caught in BlpCompxControlAdapter::_blpCompCtrl_PropertiesPushed(). Exception details:", ex);
                if (_tcsPropPushed != null)
                {
                    _tcsPropPushed.TrySetException(ex);
                }
            }
        }

        void _blpCompCtrl_DeleteComponent(object sender, EventArgs e)
        {
            // Raises ComponentDestroyed on a thread-pool thread with RCode 0; the handlers on the
            // control stay attached.
            Task.Run(() => ComponentDestroyed?.Invoke
                (
                    this,
                    new BlpChartCallbackArgs { RCode = 0 }
                ));
        }
    }
}
