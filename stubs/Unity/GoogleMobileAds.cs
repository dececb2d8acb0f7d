// Stand-in (compile surface, to be filled)
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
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
            public AdRequest Build() { throw null; }
        }
    }
    public class AdFailedToLoadEventArgs : System.EventArgs { }
}
