// Stand-in for the Google Mobile Ads plugin (pre-v8 API): inert, ads are not rebuilt and no code creates the ad views
namespace GoogleMobileAds.Api
{
    public class BannerView
    {
        public void LoadAd(AdRequest request) { }
    }
    public class InterstitialAd
    {
        public void Show() { }
    }
    public class AdRequest
    {
        public class Builder
        {
            public AdRequest Build() { return new AdRequest(); }
        }
    }
    public class AdFailedToLoadEventArgs : System.EventArgs { }
}
