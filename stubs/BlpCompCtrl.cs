// A plain stand-in for the chart component control (BlpCompXLib) of a desktop terminal that these
// machines lack: it keeps the properties it is given and confirms each call by its callback, on
// another thread, after the call returns. It draws no chart.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BlpCompXLib
{
    public delegate void BlpCompEventHandler();

    public class BlpCompCtrl
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        private bool _created;

        public event BlpCompEventHandler ComponentCreated;
        public event BlpCompEventHandler PropertiesPulled;
        public event BlpCompEventHandler PropertiesPushed;
        public event BlpCompEventHandler DeleteComponent;

        /// <summary>The mnemonic of the last create.</summary>
        public string Mnemonic { get; private set; }
        public object UserData { get; set; }
        public int FreezeComponent { get; set; }

        /// <summary>props is a flat array of name/value pairs: name, value, name, value...</summary>
        public void CreateComponentWithProperties(string mnemonic, object props)
        {
            lock (_values)
            {
                _values.Clear();
                Store(props);
                Mnemonic = mnemonic;
                _created = true;
            }
            Raise(ComponentCreated);
        }

        public void SetProperties(object props)
        {
            if (!_created) return;
            lock (_values) Store(props);
            Raise(PropertiesPushed);
        }

        public void SetProperty(string name, object value)
        {
            if (!_created) return;
            lock (_values) _values[name] = value;
            Raise(PropertiesPushed);
        }

        /// <summary>The values are already held here, so a pull only confirms.</summary>
        public void PullProperties(object names)
        {
            if (_created) Raise(PropertiesPulled);
        }

        public object GetProperty(string name)
        {
            object value;
            lock (_values) return _values.TryGetValue(name, out value) ? value : null;
        }

        /// <summary>Nothing is drawn, so there is nothing to redraw.</summary>
        public void UpdateComponent()
        {
        }

        public int IsComponentCreated()
        {
            return _created ? 1 : 0;
        }

        public void Disconnect()
        {
            _created = false;
        }

        /// <summary>Stands for a person deleting the chart in the host.</summary>
        public void Delete()
        {
            lock (_values) _values.Clear();
            Raise(DeleteComponent);
        }

        private void Store(object props)
        {
            object[] pairs = (object[])props;
            for (int i = 0; i + 1 < pairs.Length; i += 2)
            {
                _values[(string)pairs[i]] = pairs[i + 1];
            }
        }

        private static void Raise(BlpCompEventHandler handler)
        {
            if (handler != null) Task.Run(() => handler());
        }
    }
}
