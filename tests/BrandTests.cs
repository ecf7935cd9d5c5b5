/*
 * Checks that the recovery brand yields its company, texts and 16-pixel icon and logo, and that
 * the content manager reports a distinct, existing, absolute page path for each content type. The
 * second test subscribes a collecting handler to the manager singleton's ContentMessageUpdated
 * event and removes it in a finally block.
 */
using System.Collections.Generic;
using System.IO;
using OBLAVAN.DeviceRecovery.Brands;
using OBLAVAN.DeviceRecovery.Managers;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OBLAVAN.DeviceRecovery.Managers.Tests
{
    public class BrandTests
    {
        [Fact]
        public void BrandGivesItsStringsIconAndImage()
        {
            DeviceRecoveryBrand brand = DeviceRecoveryBrand.Instance;

            Assert.Equal("OBLAVAN", brand.Company);
            Assert.False(string.IsNullOrEmpty(brand.Title));
            Assert.False(string.IsNullOrEmpty(brand.Subtitle));
            Assert.False(string.IsNullOrEmpty(brand.AppServiceBrand));
            // The icon and the logo are both expected to be 16 pixels in size.
            Assert.Equal(16, brand.ApplicationIcon.Width);
            Assert.Equal(16, brand.Logo.Height);
        }

        [Fact]
        public void ContentMessageManagerRaisesTheFullPathOfAnExistingPageForEachType()
        {
            // Other tests set the current directory too, so it is pinned here to give every order
            // of tests the same starting point.
            Directory.SetCurrentDirectory(System.AppDomain.CurrentDomain.BaseDirectory);
            ContentMessageManager manager = DeviceRecoveryManager.Instance.ContentMessageManager;
            List<string> pages = new List<string>();
            // Kept in a variable so that the finally block can remove this same delegate from the
            // singleton's event.
            ContentMessageManager.ContentMessageUpdatedHandler handler = pages.Add;
            manager.ContentMessageUpdated += handler;
            try
            {
                foreach (ContentMessageType type in new[] { ContentMessageType.Splash, ContentMessageType.Start, ContentMessageType.Complete, ContentMessageType.Error, ContentMessageType.CheckInternet })
                {
                    manager.SetContentMessage(type);
                }
            }
            finally
            {
                manager.ContentMessageUpdated -= handler;
            }

            // Five types must give five different paths; if two types shared a page, the set would
            // hold fewer entries.
            Assert.Equal(5, new HashSet<string>(pages).Count);
            Assert.All(pages, page => Assert.True(Path.IsPathRooted(page) && File.Exists(page), page));
        }
    }
}
