using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace com.Zaltavex.ChipDnaClientGui.DataObjects
{
    /// <summary>
    /// Change notification and per-property validation errors for the bound data objects. The
    /// indexer gives a property's error message, or null when it has none.
    /// </summary>
    public class DataObjectBase : INotifyPropertyChanged, IDataErrorInfo
    {
        private readonly Dictionary<string, ErrorInfo> _errors = new Dictionary<string, ErrorInfo>();

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected void SetErrorInfo(string propertyName, ErrorInfo errorInfo)
        {
            _errors[propertyName] = errorInfo;
            OnPropertyChanged(propertyName);
        }

        protected void ClearErrorInfo(string propertyName)
        {
            if (_errors.Remove(propertyName))
            {
                OnPropertyChanged(propertyName);
            }
        }

        public string this[string columnName] => _errors.TryGetValue(columnName, out var errorInfo) ? errorInfo.Message : null;

        public string Error => _errors.Values.Select(e => e.Message).FirstOrDefault();
    }
}
