namespace Intel.Deployment.Bootstrapper.ViewModels
{
    /// <summary>
    /// Used to automatically load an external resource string from the bootstrapper wixlib to display a message.
    /// </summary>
    public class ResourceStringViewModel : BaseViewModel
    {
        #region Constructors

        public ResourceStringViewModel()
            : base()
        { }

        /// <summary>
        /// At design time no lookup is made, so the designer can build the view without the
        /// bootstrapper resources being loaded.
        /// </summary>
        public ResourceStringViewModel(string identifier)
            : this()
        {
            if (!this.IsInDesignMode)
            {
                this.Message = ResourceStrings.GetString(identifier);
            }
        }

        #endregion Constructors
    }
}
