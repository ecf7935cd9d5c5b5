using System.Resources;

namespace OBLAVAN.Matterhorn.Branding
{
    /// <summary>
    /// Base of every brand: the brand named "X" of a class in namespace N keeps its resources in
    /// the derived class's assembly as N.X.Strings, N.X.Icons and N.X.Images.
    /// </summary>
    public abstract class Brand
    {
        private readonly ResourceManager _stringsResourceManager;
        private readonly ResourceManager _iconsResourceManager;
        private readonly ResourceManager _imagesResourceManager;

        protected Brand(string brandName)
        {
            string baseName = GetType().Namespace + "." + brandName + ".";
            _stringsResourceManager = new ResourceManager(baseName + "Strings", GetType().Assembly);
            _iconsResourceManager = new ResourceManager(baseName + "Icons", GetType().Assembly);
            _imagesResourceManager = new ResourceManager(baseName + "Images", GetType().Assembly);
        }

        protected ResourceManager StringsResourceManager
        {
            get { return _stringsResourceManager; }
        }

        protected ResourceManager IconsResourceManager
        {
            get { return _iconsResourceManager; }
        }

        protected ResourceManager ImagesResourceManager
        {
            get { return _imagesResourceManager; }
        }
    }
}
