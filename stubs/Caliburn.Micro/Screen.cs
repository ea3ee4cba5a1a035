// Stand-in for Caliburn.Micro 1.x: see PropertyChangedBase.cs.
using System;
using System.ComponentModel;

namespace Caliburn.Micro
{
    public interface IActivate
    {
        bool IsActive { get; }

        void Activate();
    }

    public interface IScreen : IActivate, INotifyPropertyChanged
    {
        string DisplayName { get; set; }

        object Parent { get; set; }

        void Deactivate(bool close);

        void CanClose(Action<bool> callback);
    }

    public class Screen : PropertyChangedBase, IScreen
    {
        string displayName;
        bool isInitialized;
        object view;

        /// <summary>
        /// DisplayName starts as null here; Caliburn.Micro's Screen sets it to the type's full name
        /// in its constructor.
        /// </summary>
        public string DisplayName
        {
            get
            {
                return displayName;
            }

            set
            {
                displayName = value;
                NotifyOfPropertyChange("DisplayName");
            }
        }

        public object Parent { get; set; }

        /// <summary>
        /// Setting IsActive raises no PropertyChanged here, unlike Caliburn.Micro, whose Screen
        /// notifies on IsActive.
        /// </summary>
        public bool IsActive { get; private set; }

        /// <summary>Closes the window the screen is shown in; set by the window manager.</summary>
        internal Action CloseView { get; set; }

        public void Activate()
        {
            if (IsActive)
            {
                return;
            }

            if (!isInitialized)
            {
                isInitialized = true;
                OnInitialize();
            }

            IsActive = true;
            OnActivate();
        }

        public void Deactivate(bool close)
        {
            if (!IsActive)
            {
                return;
            }

            IsActive = false;
            OnDeactivate(close);
        }

        public virtual void CanClose(Action<bool> callback)
        {
            callback(true);
        }

        public void TryClose()
        {
            if (CloseView != null)
            {
                CloseView();
            }
            else
            {
                Deactivate(true);
            }
        }

        public object GetView()
        {
            return view;
        }

        internal void AttachView(object attached)
        {
            view = attached;
        }

        protected virtual void OnInitialize()
        {
        }

        protected virtual void OnActivate()
        {
        }

        protected virtual void OnDeactivate(bool close)
        {
        }
    }

    /// <summary>
    /// A screen with one active item: activating another asks the current one whether it can close, then closes it.
    /// </summary>
    public class Conductor<T> : Screen where T : class
    {
        T activeItem;

        public T ActiveItem
        {
            get { return activeItem; }
            set { ActivateItem(value); }
        }

        public virtual void ActivateItem(T item)
        {
            if (item != null && item.Equals(activeItem))
            {
                if (IsActive)
                {
                    Activate(item);
                }

                return;
            }

            var current = activeItem as IScreen;
            if (current == null)
            {
                ChangeActiveItem(item);
                return;
            }

            current.CanClose(canClose =>
            {
                if (canClose)
                {
                    current.Deactivate(true);
                    ChangeActiveItem(item);
                }
            });
        }

        public override void CanClose(Action<bool> callback)
        {
            var current = activeItem as IScreen;
            if (current == null)
            {
                callback(true);
                return;
            }

            current.CanClose(callback);
        }

        protected override void OnActivate()
        {
            Activate(activeItem);
        }

        protected override void OnDeactivate(bool close)
        {
            var current = activeItem as IScreen;
            if (current != null)
            {
                current.Deactivate(close);
            }
        }

        void ChangeActiveItem(T item)
        {
            activeItem = item;
            var child = item as IScreen;
            if (child != null)
            {
                child.Parent = this;
            }

            if (IsActive)
            {
                Activate(item);
            }

            NotifyOfPropertyChange("ActiveItem");
        }

        static void Activate(T item)
        {
            var activate = item as IActivate;
            if (activate != null)
            {
                activate.Activate();
            }
        }
    }
}
