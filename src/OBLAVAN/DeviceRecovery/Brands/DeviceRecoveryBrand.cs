/*
 * Exposes the DeviceRecovery branding through one shared instance. Its properties look up strings,
 * an icon and a logo by fixed resource names, using the resource managers of the Brand base class,
 * which is constructed with the name DeviceRecovery. Nothing is cached, so every property read
 * does a fresh lookup. ContentMessageManager reads the content-message strings once as page file
 * names, and DeviceRecoveryManager uses Company and AppServiceBrand during a run.
 */
using System.Text;
using System.Drawing;
using System.Resources;
using OBLAVAN.Matterhorn.Branding;

namespace OBLAVAN.DeviceRecovery.Brands
{
	public class DeviceRecoveryBrand : Brand
	{
		private const string CompanyResourceName = "Company";
		private const string TitleResourceName = "Title";
		private const string SubtitleResourceName = "Subtitle";
        private const string ApplicationIconResourceName = "ApplicationIcon";
		private const string LogoResourceName = "Logo";
		private const string ContentMessageSplashResourceName = "ContentMessageSplash";
		private const string ContentMessageStartResourceName = "ContentMessageStart";
        private const string ContentMessageCompletedResourceName = "ContentMessageCompleted";
        private const string ContentMessageErrorResourceName = "ContentMessageError";
        private const string ContentMessageCheckInternetResourceName = "ContentMessageCheckInternet";
        private const string AppServiceBrandResourceName = "AppServiceBrand";
        /// <summary>
        /// Private, so the static _brand field holds the only instance.
        /// </summary>
        private DeviceRecoveryBrand() : base("DeviceRecovery")
        {

        }

		public static DeviceRecoveryBrand Instance
		{
			get { return _brand; }
		}

		public string Company
		{
			// Inserted into the RequestingNewSoftware progress message with String.Format.
			get { return StringsResourceManager.GetString(CompanyResourceName); }
		}

		public string Title
		{
			get { return StringsResourceManager.GetString(TitleResourceName); }
		}

		public string Subtitle
		{
			get { return StringsResourceManager.GetString(SubtitleResourceName); }
		}

        /// <summary>
        /// GetObject returns null for a resource name that does not exist, and the cast passes the
        /// null through. A resource of another type throws InvalidCastException. The same holds for
        /// Logo.
        /// </summary>
        public Icon ApplicationIcon
        {
            get { return (Icon)IconsResourceManager.GetObject(ApplicationIconResourceName); }
        }

		public Image Logo
		{
			get { return (Image)ImagesResourceManager.GetObject(LogoResourceName); }
		}

		/// <summary>
		/// The content-message strings serve as file names, which ContentMessageManager joins with
		/// the configured pages directory.
		/// </summary>
		public string ContentMessageSplash
		{
			get { return StringsResourceManager.GetString(ContentMessageSplashResourceName); }
		}

		public string ContentMessageStart
		{
			get { return StringsResourceManager.GetString(ContentMessageStartResourceName); }
		}

        public string ContentMessageCompleted
        {
            get { return StringsResourceManager.GetString(ContentMessageCompletedResourceName); }
        }

        public string ContentMessageError
        {
            get { return StringsResourceManager.GetString(ContentMessageErrorResourceName); }
        }

        public string ContentMessageCheckInternet
        {
            get { return StringsResourceManager.GetString(ContentMessageCheckInternetResourceName); }
        }

        /// <summary>
        /// Brand name placed in the app part of the service user agent.
        /// </summary>
        public string AppServiceBrand
        {
            get { return StringsResourceManager.GetString(AppServiceBrandResourceName); }
        }

        /// <summary>
        /// Initialized along with the type's other statics before Instance can be read, even though
        /// it is declared last.
        /// </summary>
        private static readonly DeviceRecoveryBrand _brand = new DeviceRecoveryBrand();
    }
}
