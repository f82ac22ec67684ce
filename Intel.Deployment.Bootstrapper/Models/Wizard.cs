/*
 * Holds the ordered pages of a setup wizard and the current position in that list. It moves
 * forward and back through the pages and inserts temporary interrupting pages, such as the cancel
 * prompt. Changing CurrentViewIndex drives navigation: its callback puts the view at that index
 * into CurrentView, and that callback raises ViewChanged. Interrupting pages are removed from the
 * list when navigation moves off them, unless the command action is NoInstall. Pages are attached
 * to the wizard through their view model before they enter the list. Cancel and Close set Closing
 * before raising their events.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using Intel.Deployment.Bootstrapper.Views;

namespace Intel.Deployment.Bootstrapper.Models {
    public class Wizard : DependencyObjectBase {
        public Wizard() {
            // Each wizard has its own page list; the metadata default would be shared by all.
            Views = new ObservableCollection<View>();

            // At design time this shows a sample title and one page; NextView moves the index from
            // -1 to 0, so that page becomes current.
            if (IsInDesignMode) {
                Title = "Intel(R) Awesome Product";
                AddView(new DestinationView());
                NextView();
            }

            // TryCancel inserts this page as an interrupting page.
            CancelSetupView = new CancelSetupView(this);
        }

        #region Events

        public event EventHandler ViewChanged;
        public event EventHandler WizardCancelled;
        public event EventHandler WizardClosed;

        #endregion

        #region Properties

        public static readonly DependencyProperty DetectionViewProperty = DependencyProperty.Register("DetectionView", typeof(ProgressView), typeof(Wizard), new PropertyMetadata(null, OnDetectionViewChanged));

        public static readonly DependencyProperty ApplyViewProperty = DependencyProperty.Register("ApplyView", typeof(ProgressView), typeof(Wizard), new PropertyMetadata(null, OnApplyViewChanged));

        public static readonly DependencyProperty CancelSetupViewProperty = DependencyProperty.Register("CancelSetupView", typeof(InterruptingView), typeof(Wizard), new PropertyMetadata(null, OnCancelSetupViewChanged));

        public static readonly DependencyProperty TitleProperty = DO.DependencyPropertyRegister<Wizard, String>("Title", String.Empty);

        public static readonly DependencyProperty ClosingProperty = DO.DependencyPropertyRegister<Wizard, Boolean>("Closing", false);

        /// <summary>
        /// The index starts at -1, meaning no page is current, and the first NextView moves it to
        /// 0. For example, with three views HasNextView is -1 &lt; 2, which is true.
        /// </summary>
        public static readonly DependencyProperty CurrentViewIndexProperty = DependencyProperty.Register("CurrentViewIndex", typeof(Int32), typeof(Wizard), new PropertyMetadata(-1, OnCurrentViewIndexChanged));

        public static readonly DependencyProperty CurrentViewProperty = DependencyProperty.Register("CurrentView", typeof(View), typeof(Wizard), new PropertyMetadata(null, OnCurrentViewChanged));

        /// <summary>
        /// The default collection in the metadata is one instance shared by every Wizard, so the
        /// constructor gives each wizard its own.
        /// </summary>
        public static readonly DependencyProperty ViewsProperty = DependencyProperty.Register("Views", typeof(ObservableCollection<View>), typeof(Wizard), new PropertyMetadata(new ObservableCollection<View>(), OnViewsChanged));

        /// <summary>
        ///     Get or set the wizard title.
        /// </summary>
        public String Title {
            get {
                return (String)this.GetValueThreadSafe(TitleProperty);
            }
            set {
                this.SetValueThreadSafe(TitleProperty, value);
            }
        }

        public Boolean Closing {
            get {
                return (Boolean)this.GetValueThreadSafe(ClosingProperty);
            }
            set {
                this.SetValueThreadSafe(ClosingProperty, value);
            }
        }

        /// <summary>
        ///     Returns True if there is a view after the current view.
        /// </summary>
        public Boolean HasNextView {
            get {
                // With the index at -1 and an empty list this is -1 < -1, which is false, so
                // NextView does nothing until a view is added.
                return CurrentViewIndex < Views.Count - 1;
            }
        }

        /// <summary>
        ///     Returns True if there is a view before the current view.
        /// </summary>
        public Boolean HasPreviousView {
            get {
                return CurrentViewIndex > 0;
            }
        }

        /// <summary>
        ///     The index of the view being displayed.
        /// </summary>
        public Int32 CurrentViewIndex {
            get {
                return (Int32)this.GetValueThreadSafe(CurrentViewIndexProperty);
            }
            set {
                this.SetValueThreadSafe(CurrentViewIndexProperty, value);
            }
        }

        /// <summary>
        ///     The wizard view being dispayed.
        /// </summary>
        public View CurrentView {
            get {
                return (View)this.GetValueThreadSafe(CurrentViewProperty);
            }
            private set {
                this.SetValueThreadSafe(CurrentViewProperty, value);
            }
        }

        /// <summary>
        ///     The views in the wizard. This can be modified even after the wizard has opened and the wizard will reflect the
        ///     adjustment.
        /// </summary>
        public ObservableCollection<View> Views {
            get {
                return (ObservableCollection<View>)this.GetValueThreadSafe(ViewsProperty);
            }
            set {
                this.SetValueThreadSafe(ViewsProperty, value);
            }
        }
        
        public DraggableWindow NoInstallView { get; set; }

        public ProgressView DetectionView {
            get {
                return (ProgressView)this.GetValueThreadSafe(DetectionViewProperty);
            }
            set {
                this.SetValueThreadSafe(DetectionViewProperty, value);
            }
        }

        public ProgressView ApplyView {
            get {
                return (ProgressView)this.GetValueThreadSafe(ApplyViewProperty);
            }
            set {
                this.SetValueThreadSafe(ApplyViewProperty, value);
            }
        }

        public InterruptingView CancelSetupView {
            get {
                return (InterruptingView)this.GetValueThreadSafe(CancelSetupViewProperty);
            }
            set {
                this.SetValueThreadSafe(CancelSetupViewProperty, value);
            }
        }

        #endregion

        #region DependencyProperty Hooks

        private static void OnDetectionViewChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            // A null new value fails the type test, so clearing DetectionView never reaches the
            // virtual hook; the apply and cancel callbacks below behave the same way.
            if (d is Wizard && e.NewValue is ProgressView) {
                Wizard target = d as Wizard;
                ProgressView view = e.NewValue as ProgressView;
                target.OnDetectionViewChanged(view);
            }
        }

        private static void OnApplyViewChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            if (d is Wizard && e.NewValue is ProgressView) {
                Wizard target = d as Wizard;
                ProgressView view = e.NewValue as ProgressView;
                target.OnApplyViewChanged(view);
            }
        }

        private static void OnCancelSetupViewChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            if (d is Wizard && e.NewValue is InterruptingView) {
                Wizard target = d as Wizard;
                View view = e.NewValue as InterruptingView;
                target.OnCancelViewChanged(view);
            }
        }

        protected virtual void OnDetectionViewChanged(ProgressView detectionView) { }

        protected virtual void OnApplyViewChanged(ProgressView applyView) { }

        protected virtual void OnCancelViewChanged(View cancelView) { }

        private static void OnCurrentViewIndexChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            if (d is Wizard && e.NewValue is Int32) {
                Wizard target = d as Wizard;
                Int32 value = (Int32)e.NewValue;
                // The virtual hook runs before CurrentView is updated, so an override still sees
                // the previous view. ElementAtOrDefault yields null for an index outside the list,
                // such as -1.
                target.OnCurrentViewIndexChanged(value);
                target.CurrentView = target.Views.ElementAtOrDefault(value);
            }
        }

        private static void OnCurrentViewChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            // A null view does not raise ViewChanged, so moving to an index that has no view
            // raises no event.
            if (d is Wizard && e.NewValue is View) {
                Wizard target = d as Wizard;
                View value = e.NewValue as View;
                target.OnCurrentViewChanged(value);
            }
        }

        protected virtual void OnCurrentViewIndexChanged(int index) { }

        protected virtual void OnCurrentViewChanged(View view) {
            EventHandler handler = ViewChanged;
            if (handler != null) {
                handler(this, EventArgs.Empty);
            }
        }

        private static void OnViewsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            if (d is Wizard && e.NewValue is ObservableCollection<View>) {
                Wizard target = d as Wizard;

                ObservableCollection<View> value = e.NewValue as ObservableCollection<View>;

                if (value != null) {
                    // Removing the handler before adding it keeps a single subscription if the
                    // same collection is assigned again.
                    value.CollectionChanged -= target.Views_CollectionChanged;
                    value.CollectionChanged += target.Views_CollectionChanged;
                    target.OnViewsChanged(value);
                }
            }
        }

        protected virtual void OnViewsChanged(ObservableCollection<View> views) { }

        protected virtual void OnWizardCancelled() {
            EventHandler handler = WizardCancelled;
            if (handler != null) {
                handler(this, EventArgs.Empty);
            }
        }

        protected virtual void OnWizardClosed() {
            EventHandler handler = WizardClosed;
            if (handler != null) {
                handler(this, EventArgs.Empty);
            }
        }

        private void Views_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) { }

        #endregion

        #region Public methods

        /// <summary>
        ///     Add a view to the end.
        /// </summary>
        /// <param name="view">The view to add.</param>
        public void AddView(View view) {
            // The owner is set through the view's model before the view joins the list, so
            // anything reacting to the collection change sees the view already attached.
            view.Wizard = this;
            Views.Add(view);
        }

        /// <summary>
        ///     Insert a view at the specified index.
        /// </summary>
        /// <param name="index"></param>
        /// <param name="view"></param>
        public void InsertView(Int32 index, View view) {
            view.Wizard = this;
            // CurrentViewIndex is not adjusted here. Inserting at or before the current index
            // leaves the index pointing at a different view than CurrentView until the next move.
            // Insert throws for an index below 0 or above Views.Count.
            Views.Insert(index, view);
        }

        /// <summary>
        ///     Move to the next view.
        /// </summary>
        public void NextView() {
            // When the current page is the last one, nothing happens, even if that page is an
            // interrupting page.
            if (HasNextView) {
                // Outside NoInstall an interrupting page is shown once: it is removed and the
                // following page slides into its index. CurrentView is therefore set directly, and
                // the index callback does not run. Example: [A, Cancel, B] at index 1 becomes [A,
                // B] at index 1, showing B.
                if (CurrentView is InterruptingView && CommandSettings.Current.Action != SDPAction.NoInstall) {
                    this.Views.RemoveAt(this.CurrentViewIndex);
                    this.CurrentView = Views.ElementAtOrDefault(this.CurrentViewIndex);
                } else {
                    // Raising the index runs OnCurrentViewIndexChanged, which updates CurrentView
                    // and raises ViewChanged.
                    this.CurrentViewIndex++;
                }
            }
        }

        /// <summary>
        ///     Add a view and then move to it immediately. Similar to mashing the next button in some order.
        /// </summary>
        /// <param name="view">The view to add.</param>
        public void NextView(View view) {
            AddView(view);
            NextView();
        }

        /// <summary>
        ///     Move to the previous view.
        /// </summary>
        public void PreviousView() {
            if (HasPreviousView) {
                // Example: [A, Cancel, B] at index 1 becomes [A, B], and the decrement lands on A
                // at index 0.
                if (CurrentView is InterruptingView && CommandSettings.Current.Action != SDPAction.NoInstall) {
                    this.Views.RemoveAt(this.CurrentViewIndex);
                }
                this.CurrentViewIndex--;
            }
        }

        public void Interrupt(InterruptingView view) {
            view.Wizard = this;
            // The page goes right after the current one, so HasNextView is then true and NextView
            // always moves to it; at index -1 it is inserted at 0. If an interrupting page is
            // current outside NoInstall, NextView removes that page and the new page takes its
            // place.
            Views.Insert(CurrentViewIndex + 1, view);
            NextView();
        }

        public void TryCancel() {
            // This shows the cancel prompt as the next page rather than closing; the wizard closes
            // only through Cancel or Close.
            this.Interrupt(CancelSetupView);
        }

        /// <summary>
        ///     Signal a cancellation and exit the wizard.
        /// </summary>
        public void Cancel() {
            // Closing is set first so WizardCancelled handlers already see it as true.
            Closing = true;
            OnWizardCancelled();
        }

        /// <summary>
        ///     Signal the wizard to close and exit.
        /// </summary>
        public void Close() {
            // Closing is set first so WizardClosed handlers already see it as true.
            Closing = true;
            OnWizardClosed();
        }

        #endregion
    }
}
