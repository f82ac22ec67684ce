// Stand-in for the maker's CS.Net helper library (the real one can't be had): the WPF helpers
// and observable collections that the bootstrapper's views and view models use.
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace System.Collections.ObjectModel
{
    /// <summary>A dictionary that keeps its insertion order and tells views of every change.</summary>
    public class ObservableDictionary<TKey, TValue> : IDictionary<TKey, TValue>, INotifyCollectionChanged, INotifyPropertyChanged
    {
        private readonly List<KeyValuePair<TKey, TValue>> _Items = new List<KeyValuePair<TKey, TValue>>();

        public event NotifyCollectionChangedEventHandler CollectionChanged;
        public event PropertyChangedEventHandler PropertyChanged;

        private int IndexOf(TKey key) => _Items.FindIndex(item => EqualityComparer<TKey>.Default.Equals(item.Key, key));

        public TValue this[TKey key]
        {
            get
            {
                var index = IndexOf(key);
                if (index < 0)
                {
                    throw new KeyNotFoundException();
                }
                return _Items[index].Value;
            }
            set
            {
                var index = IndexOf(key);
                var item = new KeyValuePair<TKey, TValue>(key, value);
                if (index < 0)
                {
                    Add(key, value);
                    return;
                }
                var old = _Items[index];
                _Items[index] = item;
                OnChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, item, old, index));
            }
        }

        public ICollection<TKey> Keys => _Items.Select(item => item.Key).ToList();
        public ICollection<TValue> Values => _Items.Select(item => item.Value).ToList();
        public int Count => _Items.Count;
        public bool IsReadOnly => false;

        public void Add(TKey key, TValue value)
        {
            if (IndexOf(key) >= 0)
            {
                throw new ArgumentException("An item with the same key has already been added.", nameof(key));
            }
            var item = new KeyValuePair<TKey, TValue>(key, value);
            _Items.Add(item);
            OnChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, item, _Items.Count - 1));
        }

        public void Add(KeyValuePair<TKey, TValue> item) => Add(item.Key, item.Value);

        public bool Remove(TKey key)
        {
            var index = IndexOf(key);
            if (index < 0)
            {
                return false;
            }
            var item = _Items[index];
            _Items.RemoveAt(index);
            OnChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, item, index));
            return true;
        }

        public bool Remove(KeyValuePair<TKey, TValue> item) => Contains(item) && Remove(item.Key);

        public void Clear()
        {
            _Items.Clear();
            OnChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        public bool ContainsKey(TKey key) => IndexOf(key) >= 0;
        public bool Contains(KeyValuePair<TKey, TValue> item) => _Items.Contains(item);

        public bool TryGetValue(TKey key, out TValue value)
        {
            var index = IndexOf(key);
            value = index < 0 ? default(TValue) : _Items[index].Value;
            return index >= 0;
        }

        public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex) => _Items.CopyTo(array, arrayIndex);
        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() => _Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        private void OnChanged(NotifyCollectionChangedEventArgs e)
        {
            CollectionChanged?.Invoke(this, e);
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Count)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        }
    }

    public static class _ObservableCollection
    {
        public static void AddRange<T>(this ObservableCollection<T> collection, IEnumerable<T> items)
        {
            foreach (var item in items)
            {
                collection.Add(item);
            }
        }
    }
}

namespace System.Windows
{
    /// <summary>A window that the mouse drags by any part that doesn't handle the button itself.</summary>
    public class DraggableWindow : Window
    {
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            if (!e.Handled && e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }
    }

    /// <summary>A dependency object whose values may be read and written from any thread.</summary>
    public class DependencyObjectBase : DependencyObject
    {
        public bool IsInDesignMode => DesignerProperties.GetIsInDesignMode(this);

        public dynamic GetValueThreadSafe(DependencyProperty property) => DependencyObjectThreading.GetValueThreadSafe(this, property);

        public void SetValueThreadSafe(DependencyProperty property, object value) => DependencyObjectThreading.SetValueThreadSafe(this, property, value);
    }

    public static class DependencyObjectThreading
    {
        /// <summary>Reads the value on the object's dispatcher thread.</summary>
        public static dynamic GetValueThreadSafe(this DependencyObject o, DependencyProperty property)
        {
            return o.CheckAccess() ? o.GetValue(property) : o.Dispatcher.Invoke(() => o.GetValue(property));
        }

        /// <summary>Writes the value on the object's dispatcher thread.</summary>
        public static void SetValueThreadSafe(this DependencyObject o, DependencyProperty property, object value)
        {
            o.Dispatcher.CheckAndInvoke(() => o.SetValue(property, value));
        }

        /// <summary>The window's handle; IntPtr.Zero, Burn's "no parent window", when there is no window.</summary>
        public static IntPtr GetWindowHandle(this Window window)
        {
            return window == null ? IntPtr.Zero : new WindowInteropHelper(window).Handle;
        }
    }

    /// <summary>Registers dependency properties whose changes call an instance method of their owner.</summary>
    public static class DO
    {
        public static DependencyProperty DependencyPropertyRegister<TOwner, TValue>(string name)
        {
            return DependencyPropertyRegister<TOwner, TValue>(name, default(TValue));
        }

        public static DependencyProperty DependencyPropertyRegister<TOwner, TValue>(string name, TValue defaultValue)
        {
            return DependencyProperty.Register(name, typeof(TValue), typeof(TOwner), new PropertyMetadata(defaultValue));
        }

        public static DependencyProperty DependencyPropertyRegister<TOwner, TValue>(string name, Func<TOwner, Action<TValue>> changed)
        {
            return DependencyPropertyRegister<TOwner, TValue>(name, default(TValue), changed);
        }

        public static DependencyProperty DependencyPropertyRegister<TOwner, TValue>(string name, TValue defaultValue, Func<TOwner, Action<TValue>> changed)
        {
            return Register<TOwner, TValue>(name, defaultValue, (owner, e) => changed(owner)((TValue)e.NewValue));
        }

        public static DependencyProperty DependencyPropertyRegister<TOwner, TValue>(string name, TValue defaultValue, Func<TOwner, Action<TValue, TValue>> changed)
        {
            return Register<TOwner, TValue>(name, defaultValue, (owner, e) => changed(owner)((TValue)e.OldValue, (TValue)e.NewValue));
        }

        public static DependencyProperty DependencyPropertyRegister<TOwner, TValue>(string name, TValue defaultValue, Func<TOwner, Action> changed)
        {
            return Register<TOwner, TValue>(name, defaultValue, (owner, e) => changed(owner)());
        }

        /// <summary>Also moves the owner's collection-changed handler from the old collection to the new one.</summary>
        public static DependencyProperty DependencyPropertyRegister<TOwner, TValue>(string name, TValue defaultValue, Func<TOwner, Action<TValue>> changed, Func<TOwner, NotifyCollectionChangedEventHandler> collectionChanged)
        {
            return Register<TOwner, TValue>(name, defaultValue, (owner, e) =>
            {
                if (e.OldValue is INotifyCollectionChanged oldCollection)
                {
                    oldCollection.CollectionChanged -= collectionChanged(owner);
                }
                if (e.NewValue is INotifyCollectionChanged newCollection)
                {
                    newCollection.CollectionChanged += collectionChanged(owner);
                }
                changed(owner)((TValue)e.NewValue);
            });
        }

        private static DependencyProperty Register<TOwner, TValue>(string name, TValue defaultValue, Action<TOwner, DependencyPropertyChangedEventArgs> changed)
        {
            return DependencyProperty.Register(name, typeof(TValue), typeof(TOwner),
                new PropertyMetadata(defaultValue, (d, e) => changed((TOwner)(object)d, e)));
        }
    }
}

namespace System.Windows.Threading
{
    public static class DispatcherExtensions
    {
        /// <summary>Runs the action now on the dispatcher's own thread, else waits for the dispatcher to run it.</summary>
        public static void CheckAndInvoke(this Dispatcher dispatcher, Action action)
        {
            if (dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                dispatcher.Invoke(action);
            }
        }

        /// <summary>Runs the action now on the dispatcher's own thread, else queues it there.</summary>
        public static void CheckAndBeginInvoke(this Dispatcher dispatcher, Action action)
        {
            if (dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                dispatcher.BeginInvoke(action);
            }
        }

        public static void CheckAndInvoke(this DispatcherObject o, Action action)
        {
            o.Dispatcher.CheckAndInvoke(action);
        }
    }
}

namespace System.Drawing
{
    /// <summary>System icons as WPF images.</summary>
    public static class StockIcon
    {
        public static BitmapSource Shield =>
            System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(SystemIcons.Shield.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
    }
}
