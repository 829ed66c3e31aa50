// A plain stand-in for the Windows Forms host of the chart component control (AxBlpCompXLib) of a
// desktop terminal that these machines lack: it holds a BlpCompCtrl stand-in and forwards to it.
using System;
using BlpCompXLib;

namespace AxBlpCompXLib
{
    public class AxBlpCompCtrl
    {
        private readonly BlpCompCtrl _ctrl = new BlpCompCtrl();

        public event EventHandler ComponentCreated;
        public event EventHandler PropertiesPulled;
        public event EventHandler PropertiesPushed;
        public event EventHandler DeleteComponent;

        public AxBlpCompCtrl()
        {
            _ctrl.ComponentCreated += () => ComponentCreated?.Invoke(this, EventArgs.Empty);
            _ctrl.PropertiesPulled += () => PropertiesPulled?.Invoke(this, EventArgs.Empty);
            _ctrl.PropertiesPushed += () => PropertiesPushed?.Invoke(this, EventArgs.Empty);
            _ctrl.DeleteComponent += () => DeleteComponent?.Invoke(this, EventArgs.Empty);
        }

        public string Mnemonic { get { return _ctrl.Mnemonic; } }
        public int FreezeComponent { get { return _ctrl.FreezeComponent; } set { _ctrl.FreezeComponent = value; } }

        public void CreateComponentWithProperties(string mnemonic, object props) { _ctrl.CreateComponentWithProperties(mnemonic, props); }
        public void SetProperties(object props) { _ctrl.SetProperties(props); }
        public void SetProperty(string name, object value) { _ctrl.SetProperty(name, value); }
        public void PullProperties(object names) { _ctrl.PullProperties(names); }
        public object GetProperty(string name) { return _ctrl.GetProperty(name); }
        public void UpdateComponent() { _ctrl.UpdateComponent(); }
        public void Delete() { _ctrl.Delete(); }
    }
}
