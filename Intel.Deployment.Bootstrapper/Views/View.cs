/*
 * Base wizard page: a user control whose data context is its view model, with Wizard, NextAction
 * and the related properties forwarding to that model. The getters tolerate a missing model by
 * returning null or false. The setters and ResetCustomNextButton need a model, so they require the
 * view-model constructor. NoInstallViewName gives the page a display name, falling back from an
 * attribute to the banner subtitle to the type name.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Intel.Deployment.Bootstrapper.Models;
using Intel.Deployment.Bootstrapper.ViewModels;

namespace Intel.Deployment.Bootstrapper.Views {
    public class View : UserControl {
        #region Fields

        private string _NoInstallViewName = null;

        protected BaseViewModel ViewModel;

        #endregion

        #region Constructors

        public View() { }

        public View(BaseViewModel viewModel) {
            // DataContext and ViewModel are the same instance, so bindings and the forwarding
            // properties act on one model.
            this.DataContext = ViewModel = viewModel;
        }

        #endregion

        #region Dependancy Properties

        public static readonly DependencyProperty BannerSubtitleProperty = DependencyProperty.Register("BannerSubtitle", typeof(string), typeof(View), new PropertyMetadata(string.Empty));

        public String NoInstallViewName {
            get {
                // Lookup order: a non-null set value first, then a NoInstallViewName attribute on
                // the type or a base type, which is looked up on every call and not cached. After
                // that comes the banner subtitle, then the type name; these two are cached, so a
                // later subtitle change is not seen. An empty or whitespace subtitle falls through
                // to the type name.
                if(this._NoInstallViewName == null) {
                    var attrs = this.GetType().GetCustomAttributes(typeof(NoInstallViewNameAttribute), true) as NoInstallViewNameAttribute[];
                    if(attrs != null && attrs.Length > 0) {
                        return attrs.First().Name;
                    }
                    this._NoInstallViewName = BannerSubtitle;
                    if(string.IsNullOrWhiteSpace(this._NoInstallViewName)) {
                        this._NoInstallViewName = this.GetType().Name;
                    }
                }

                return this._NoInstallViewName;
            }
            set {
                // Setting null restores the lookup.
                this._NoInstallViewName = value;
            }
        }

        /// <summary>
        ///     Gets or sets the banner subtitle.
        /// </summary>
        public String BannerSubtitle {
            get {
                return (string)this.GetValueThreadSafe(BannerSubtitleProperty);
            }
            set {
                this.SetValueThreadSafe(BannerSubtitleProperty, value);
            }
        }

        public Wizard Wizard {
            get {
                return ViewModel?.Wizard;
            }
            set {
                ViewModel.Wizard = value;
            }
        }

        public Action NextAction {
            get {
                return ViewModel?.NextAction;
            }
            set {
                ViewModel.NextAction = value;
            }
        }

        public string NextActionText {
            get {
                return ViewModel?.NextActionText;
            }
            set {
                ViewModel.NextActionText = value;
            }
        }

        public bool NextActionRequiresElevation {
            get {
                return ViewModel?.NextActionRequiresElevation ?? false;
            }
            set {
                ViewModel.NextActionRequiresElevation = value;
            }
        }

        public void ResetCustomNextButton() {
            ViewModel.ResetCustomNextButton();
        }

        #endregion
    }
}
