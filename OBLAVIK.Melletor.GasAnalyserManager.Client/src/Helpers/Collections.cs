using Newtonsoft.Json;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers
{
    /// <summary>
    /// A dictionary that tells bindings when its content changes.
    /// </summary>
    public class ObservableDictionary<TKey, TValue> : Dictionary<TKey, TValue>, INotifyCollectionChanged, INotifyPropertyChanged
    {
        public event NotifyCollectionChangedEventHandler CollectionChanged;
        public event PropertyChangedEventHandler PropertyChanged;

        public new TValue this[TKey key]
        {
            get => base[key];
            set { base[key] = value; OnChanged(); }
        }

        public new void Add(TKey key, TValue value) { base.Add(key, value); OnChanged(); }

        private void OnChanged()
        {
            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Count)));
        }
    }

    /// <summary>
    /// Deep copies an object through its JSON form (used to keep a copy to revert edits to).
    /// </summary>
    public static class Cloner<T>
    {
        public static T Clone(T source)
        {
            return source == null ? default : JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(source));
        }
    }

    /// <summary>
    /// Asks the owner of the data (the main window's view model) to save an object.
    /// </summary>
    public class SaveChanges<T>
    {
        public SaveChanges(T objectToSave) { ObjectToSave = objectToSave; }
        public T ObjectToSave { get; }
    }

    /// <summary>
    /// The outcome of a save: the saved object, the id the service returned and the result.
    /// </summary>
    public class SaveChangesResult<T>
    {
        public SaveChangesResult(T savedObject, int value, SaveResult result)
        {
            SavedObject = savedObject; Value = value; Result = result;
        }
        public T SavedObject { get; }
        public int Value { get; }
        public SaveResult Result { get; }
        public string ResultMessage { get; set; }
    }
}
