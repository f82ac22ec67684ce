/*
 * Adds continue gating to a wizard page. CanContinue is recomputed whenever RequiresInput or
 * IsInputValid changes: it equals IsInputValid when input is required and true otherwise. Each
 * dependency property reports changes through a static callback that forwards to a virtual
 * instance hook, so subclasses can react or replace the recomputation. ContinueRequiresElevation
 * only stores a flag here, since its hook does nothing.
 */
using System.Windows;
using Intel.Deployment.Bootstrapper.ViewModels;

namespace Intel.Deployment.Bootstrapper.Views {
    public class InteractiveView : View {
        public InteractiveView() : base() { }

        public InteractiveView(BaseViewModel viewModel) : base(viewModel) { }

        #region Properties

        public static readonly DependencyProperty RequiresInputProperty = DependencyProperty.Register("RequiresInput", typeof(bool), typeof(InteractiveView), new PropertyMetadata(false, OnRequiresInputChanged));

        public static readonly DependencyProperty IsInputValidProperty = DependencyProperty.Register("IsInputValid", typeof(bool), typeof(InteractiveView), new PropertyMetadata(false, OnIsInputValidChanged));

        /// <summary>
        /// The default is false. Property callbacks fire only on a real change, so a page that
        /// never changes RequiresInput or IsInputValid keeps CanContinue false.
        /// </summary>
        public static readonly DependencyProperty CanContinueProperty = DependencyProperty.Register("CanContinue", typeof(bool), typeof(InteractiveView), new PropertyMetadata(false, OnCanContinueChanged));

        public static readonly DependencyProperty ContinueRequiresElevationProperty = DependencyProperty.Register("ContinueRequiresElevation", typeof(bool), typeof(InteractiveView), new PropertyMetadata(false, OnContinueRequiresElevationChanged));

        /// <summary>
        ///     Gets or sets a boolean that determines if input is required or not. This is used to automatically set
        ///     CanContinue.
        /// </summary>
        public bool RequiresInput {
            get {
                return (bool)this.GetValueThreadSafe(RequiresInputProperty);
            }
            set {
                this.SetValueThreadSafe(RequiresInputProperty, value);
            }
        }

        /// <summary>
        ///     Gets or sets a boolean that determines if the input/user wants to continue. This is used to automatically set
        ///     CanContinue.
        /// </summary>
        public virtual bool IsInputValid {
            get {
                return (bool)this.GetValueThreadSafe(IsInputValidProperty);
            }
            set {
                this.SetValueThreadSafe(IsInputValidProperty, value);
            }
        }

        /// <summary>
        ///     Specifies if the wizard can continue.
        /// </summary>
        public bool CanContinue {
            get {
                return (bool)this.GetValueThreadSafe(CanContinueProperty);
            }
            set {
                this.SetValueThreadSafe(CanContinueProperty, value);
            }
        }

        /// <summary>
        ///     Sets whether Continue requires elevation or not.
        /// </summary>
        public bool ContinueRequiresElevation {
            get {
                return (bool)this.GetValueThreadSafe(ContinueRequiresElevationProperty);
            }
            set {
                this.SetValueThreadSafe(ContinueRequiresElevationProperty, value);
            }
        }

        #endregion

        #region DependencyProperty Hooks

        private static void OnRequiresInputChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            if (d is InteractiveView) {
                (d as InteractiveView).OnRequiresInputChanged();
            }
        }

        private static void OnIsInputValidChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            if (d is InteractiveView) {
                (d as InteractiveView).OnIsInputValidChanged();
            }
        }

        private static void OnCanContinueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            if (d is InteractiveView) {
                (d as InteractiveView).OnCanContinueChanged();
            }
        }

        private static void OnContinueRequiresElevationChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            if (d is InteractiveView) {
                (d as InteractiveView).OnContinueRequiresElevationChanged();
            }
        }

        /// <summary>
        /// An override that skips the base call stops CanContinue from tracking RequiresInput.
        /// </summary>
        protected virtual void OnRequiresInputChanged() {
            this.UpdateCanContinue();
        }

        protected virtual void OnIsInputValidChanged() {
            this.UpdateCanContinue();
        }

        protected virtual void OnCanContinueChanged() { }

        protected virtual void OnContinueRequiresElevationChanged() { }

        #endregion

        #region Methods

        protected void UpdateCanContinue() {
            // Example: RequiresInput true and IsInputValid false give false; IsInputValid then
            // becoming true gives true; RequiresInput false gives true regardless. A value written
            // straight to CanContinue is overwritten on the next change to either input.
            // IsInputValid is read through the virtual property, so an override of its getter
            // takes part.
            CanContinue = RequiresInput ? IsInputValid : true;
        }

        #endregion
    }
}
