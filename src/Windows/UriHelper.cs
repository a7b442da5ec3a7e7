/*
 * Maps a product to the pack URI of its update image. The done flag picks the yellow variant over
 * the dark one, e.g. "Tactosy" with done true gives tosy_yellow.png. The name match is exact and
 * case-sensitive, and any unlisted name returns null.
 */
using TorviLor.Bluetooth;
using System;

namespace TorviLor.Windows
{
    public class UriHelper
    {
        public static Uri GetUri(Product product, bool done)
        {
            Uri result = null;
            if (product.Name == "Tactal")
            {
                result = new Uri("pack://application:,,,/TorviLor;component/Resources/UI/Update/tal_" + (done ? "yellow" : "dark") + ".png");
            }else if(product.Name == "Tactosy")
            {
                result = new Uri("pack://application:,,,/TorviLor;component/Resources/UI/Update/tosy_" + (done ? "yellow" : "dark") + ".png");
            }else if(product.Name == "Tactot")
            {
                result = new Uri("pack://application:,,,/TorviLor;component/Resources/UI/Update/tot_" + (done ? "yellow" : "dark") + ".png");
            }else if(product.Name == "TactosyH")
            {
                result = new Uri("pack://application:,,,/TorviLor;component/Resources/UI/Update/tosyh_" + (done ? "yellow" : "dark") + ".png");
            }else if(product.Name == "TactosyF")
            {
                result = new Uri("pack://application:,,,/TorviLor;component/Resources/UI/Update/tosyf_" + (done ? "yellow" : "dark") + ".png");
            }
            return result;
        }
    }
}
