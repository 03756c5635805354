/*
 * Base class for WPF dependency objects that belong to a flame tree, where each container knows
 * its root flame and a parent container. Setters in derived classes call BeforeChangeProperty to
 * clone the root, then change a field, then call AfterChangeProperty. That call fires
 * PropertyChanged with the old and new versions, updates undo when it reaches a MetaphysisFlame,
 * repeats on each parent and marks the root as changed. Events are suppressed while this
 * container, its parent or the root has its lock flag set, and DoNotFireChangeEvents turns the
 * root lock into one batched change. The InvokePropertyDescriptor methods read and write
 * dependency properties through a Dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Metaphysis.Logging;

namespace Metaphysis.Core.Data
{
    public abstract class PropertyContainer : DependencyObject
    {
        private FlamePropertyChangedEventHandler _propertyChanged;


        public event FlamePropertyChangedEventHandler PropertyChanged
        {
            // The add and remove accessors are synchronized on the instance, so concurrent
            // subscriptions do not lose handlers.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                this._propertyChanged = (FlamePropertyChangedEventHandler)Delegate.Combine(this._propertyChanged, value);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                this._propertyChanged = (FlamePropertyChangedEventHandler)Delegate.Remove(this._propertyChanged, value);
            }
        }

        /// <summary>
        /// Must come before the field change: it snapshots the whole root flame, so _rootFlame must
        /// be set, and while locked it stores null instead.
        /// </summary>
        protected void BeforeChangeProperty()
        {
            if (!EventsLocked)
                _oldVersion = _rootFlame.Clone();
            else
                _oldVersion = null;
        }

        /// <summary>
        /// Uses the _oldVersion left by the matching BeforeChangeProperty call, so the two must be
        /// called as a pair around one change.
        /// </summary>
        protected void AfterChangeProperty()
        {
            if (!EventsLocked)
                OnPropertyChanged(_oldVersion, _rootFlame);
        }

        protected void OnPropertyChanged(MetaphysisFlame oldVersion, MetaphysisFlame newVersion)
        {
            if (EventsLocked) return;
            // Undo is recorded only at a MetaphysisFlame level of the chain, using the snapshot
            // taken before the change.
            if (this is MetaphysisFlame) ((MetaphysisFlame)this).UpdateUndo(oldVersion);
            // Copied to a local so the null check and the call use the same delegate even if a
            // handler is removed in between.
            FlamePropertyChangedEventHandler propertyChanged = _propertyChanged;
            if (propertyChanged != null) propertyChanged(this, _rootFlame, new FlamePropertyChangedEventArgs(oldVersion, newVersion));
            // Recursing up the parent chain lets listeners on enclosing containers see nested
            // changes, and each level checks EventsLocked again.
            if (_parent != null) _parent.OnPropertyChanged(oldVersion, newVersion);
            // The changed flag lives on the root; HasChanged reads it and clears it.
            _rootFlame._hasChanged = true;
        }

        /// <summary>
        /// Locked if this container, its direct parent or the root flame has _lockEvents set; a
        /// more distant ancestor's flag counts only if that ancestor is the root.
        /// </summary>
        protected bool EventsLocked
        {
            get
            {
                bool locked = _lockEvents;
                if (_parent != null) locked = locked || _parent._lockEvents;
                if (_rootFlame != null) locked = locked || _rootFlame._lockEvents;
                return locked;
            }
        }

        public object InvokePropertyDescriptorGet(DependencyProperty propertyDescriptor)
        {
            try
            {
                Dispatcher owner = this.Dispatcher;
                // A blocking call at Background priority, so it waits for higher-priority
                // dispatcher work. Any exception returns the property's metadata default instead.
                return owner.Invoke(DispatcherPriority.Background,
                    (DispatcherOperationCallback)delegate
                    {
                        return this.GetValue(propertyDescriptor);
                    }, propertyDescriptor);
            }
            catch
            {
                return propertyDescriptor.DefaultMetadata.DefaultValue;
            }
        }

        public void InvokePropertyDescriptorSet(DependencyProperty propertyDescriptor, object value)
        {
            // Queued asynchronously at Background priority and returns at once, so a read right
            // after this call may still see the old value.
            this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new SendOrPostCallback(delegate
            {
                this.SetValue(propertyDescriptor, value);
            }), value);
        }

        public object InvokePropertyDescriptorGet(DependencyProperty propertyDescriptor, Dispatcher ownerThreadDispatcher)
        {
            object value = null;
            // With no dispatcher the read runs on the calling thread and exceptions propagate;
            // with one, a failed read is logged and null is returned.
            if (ownerThreadDispatcher == null)
            {
                return this.GetValue(propertyDescriptor);
            }
            else
            {
                ownerThreadDispatcher.Invoke((ActionDelegate)delegate
                {
                    try
                    {
                        value = this.GetValue(propertyDescriptor);
                    }
                    catch (Exception ex)
                    {
                        MetaphysisLog.Log(MessageImportance.High, "Exception occured when trying to read property value from property container: " + ex.Message + " (property=\"" + propertyDescriptor.ToString() + "\", ownertype=\"" + this.GetType().ToString() + "\")");
                    }
                });
                return value;
            }
        }

        public void InvokePropertyDescriptorSet(DependencyProperty propertyDescriptor, object value, Dispatcher ownerThreadDispatcher)
        {
            // Same split as the getter: a direct write when there is no dispatcher, otherwise a
            // blocking Invoke whose failure is logged and swallowed.
            if (ownerThreadDispatcher == null)
                this.SetValue(propertyDescriptor, value);
            else
                ownerThreadDispatcher.Invoke((ActionDelegate)delegate
                {
                    try
                    {
                        this.SetValue(propertyDescriptor, value);
                    }
                    catch (Exception ex)
                    {
                        MetaphysisLog.Log(MessageImportance.High, "Exception occured when trying to write property value to property container: " + ex.Message + " (property=\"" + propertyDescriptor.ToString() + "\", ownertype=\"" + this.GetType().ToString() + "\", newvalue=\"" + value + "\")");
                    }
                });
        }

        public bool DoNotFireChangeEvents
        {
            get
            {
                return _rootFlame._lockEvents;
            }
            set
            {
                // The root flag is set before the dispatcher call. When the lock is cleared,
                // OnPropertyChanged therefore already sees events unlocked and fires one change
                // that covers everything since the lock.
                _rootFlame._lockEvents = value;
                _rootFlame.Dispatcher.Invoke((ActionDelegate)delegate
                {
                    if (value)
                    {
                        // Snapshot of the root at lock time, used as the old version of that
                        // batched change.
                        _oldVersionOfRootFlame = _rootFlame.Clone();
                    }
                    else
                    {
                        // Raised from this container, so the event bubbles up from here rather
                        // than from the root.
                        OnPropertyChanged(_oldVersionOfRootFlame, _rootFlame);
                        _oldVersionOfRootFlame = null;
                    }
                });
            }
        }

        public bool HasChanged
        {
            get
            {
                // Read-and-reset: a second read returns false until another change sets the flag
                // again.
                bool value = this._hasChanged;
                this._hasChanged = false;
                return value;
            }
        }

        internal bool IsEqualTo(PropertyContainer container)
        {
            Type t1 = this.GetType();
            Type t2 = container.GetType();
            // Different runtime types never compare equal; otherwise the result is whatever Equals
            // returns for that type.
            if (t1 != t2) return false;
            return this.Equals(container);
        }

        protected bool _lockEvents;
        protected MetaphysisFlame _rootFlame;
        protected MetaphysisFlame _oldVersionOfRootFlame;
        protected PropertyContainer _parent;
        protected MetaphysisFlame _oldVersion;
        private bool _hasChanged;
    }
}
