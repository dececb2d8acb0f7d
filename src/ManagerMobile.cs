using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using GoogleMobileAds.Api;
using UniRx;
using UnityEngine;
using UnityEngine.UI;

namespace Ivy {
    [Singleton]
    public class ManagerMobile : MonoBehaviour {
        #region Editor data
        public GameObject ui = null;
        #endregion
        #region Singleton
        [Singleton]
        public LoginScreen loginScreen = null;
        [Singleton]
        public LicenseScreen licenseScreen = null;
        [Singleton]
        public LibraryScreen libraryScreen = null;
        [Singleton]
        public RegisterScreen registerScreen = null;
        [Singleton]
        public FiscalMobile fiscal = null;
        [Singleton]
        public SettingsScreen settingsScreen = null;
        [Singleton]
        public FiscalPrinterScreen fiscalPrinterScreen = null;
        [Singleton]
        public FiscalPrinterSync fiscalPrinterSync = null;
        [Singleton]
        public SubscriptionScreen subscriptionScreen = null;
        [Singleton]
        public SubscriberScreen subscriberScreen = null;
        [Singleton]
        public OperatorLoginScreen operatorLoginScreen = null;
        [Singleton]
        public DashboardScreen dashboardScreen = null;
        [Singleton]
        public BluetoothManager bluetoothManager = null;
        [Singleton]
        public DeviceManager deviceManager = null;
        [Singleton]
        public TopBar topBar = null;
        [Singleton]
        public SyncLogs syncLogs = null;
        [Singleton]
        public Settings settings = null;
        [Singleton]
        public MainMenu mainMenu = null;
        #endregion
        public Image imageAd = null;

        public string region = "bg";

        protected BannerView bannerView;
        protected InterstitialAd interstitialAd;
        protected AdRequest.Builder adBuilder;
        protected IDisposable adTimer;
        protected IDisposable pingTimer;
        protected float lastAdRequest;
        protected float lastInterstitialRequest;
        
        private CloudDB db = new CloudDB();

        private void Awake() {
            Cloud.region = region;

            Application.targetFrameRate = 30;
            Thread.CurrentThread.CurrentCulture = CultureInfo.GetCultureInfo("en-US");
            Cloud.manager = this;
            InitSingletons();
            loginScreen.onLoginSuccess.AddListener(OnLoginSuccess);
            operatorLoginScreen.onOperatorLoginSuccess.AddListener(OnOperatorLoginSuccess);
            loginScreen.onLoginShow.AddListener(HideAds);
            subscriptionScreen.onSubAdded.AddListener(HideAds);
            RemoteSettings.Completed += OnRemoteSettings;
        }

        private System.Collections.IEnumerator Start() {
            Veil.Show();

            yield return new WaitForSeconds(1);
            AutoUpdater.Check((haveUpdate, isRequired) => {
                if(haveUpdate) {
                    if(isRequired) {
                        Veil.ShowMessage("An update is required to start the application! Do you want to update now?", buttons: Veil.MessageBoxButtons.YesNo,onSelect: (confirm) => {
                            if(confirm) {
                                if(Application.platform == RuntimePlatform.Android) {
                                    Application.OpenURL("market://details?id=com.example.pos."+Cloud.region);
                                } else {
                                    AutoUpdater.Update();
                                }
                            } else {
                                Application.Quit();
                            }
                        });
                    } else {
                        Veil.ShowMessage("New version is available! Do you want to update now?", buttons: Veil.MessageBoxButtons.YesNo, onSelect: (confirm) => {
                            if(confirm) {
                                if(Application.platform == RuntimePlatform.Android) {
                                    Application.OpenURL("market://details?id=com.example.pos."+Cloud.region);
                                } else {
                                    AutoUpdater.Update();
                                }
                            } else {
                                Init();
                            }
                        });
                    }
                } else {
                    Init();
                }
            });
        }

        private void Init() {
            UnityEngine.Screen.fullScreen = false;
            if(!string.IsNullOrEmpty(PlayerPrefs.GetString("serverUrl", ""))) {
                Cloud.url = PlayerPrefs.GetString("serverUrl", "");
            }
            deviceManager.Init();
            Veil.Hide();

            Dictionary.Load(() => {
                bluetoothManager.Init();
                settingsScreen.Init();
                licenseScreen.Show(LicenseScreen.AgreementType.EULA);
            });
        }

        private void OnEnable() {
            HideAds();
        }

        private void OnDisable() {
        }

        /// <summary>
        /// Called when the remote config is ready
        /// </summary>
        private void OnRemoteSettings(bool wasUpdatedFromServer, bool settingsChanged, int serverResponse) {
            
        }

        private bool IsMobile() {
            return (Application.platform == RuntimePlatform.Android || Application.platform == RuntimePlatform.IPhonePlayer) && !Application.isEditor;
        }

        #region Ads
        private void HideAds() {
        }
        #endregion

        private void OnLoginSuccess(LoginResponse loginResponse) {
            loginScreen.Hide();

            CheckFolders();
            CheckPrinters();
            
            Cloud.token = loginResponse.token;
            Cloud.sub = loginResponse.sub;
            Cloud.credits = loginResponse.credits;
            Cloud.devicesCount = loginResponse.devices.Count;
            Cloud.expired = loginResponse.sub == 0 || loginResponse.sub < TimeHelper.GetTimestamp(DateTime.Now);
            Cloud.offline = loginResponse.offline;
            Cloud.isDealer = loginResponse.isDealer;
            Cloud.isDebug = loginResponse.isDebug;
            Cloud.isAdmin = loginResponse.isAdmin;
            Cloud.isAudit = loginResponse.isAudit;
            if(!string.IsNullOrEmpty(loginResponse.region)) {
                Cloud.region = loginResponse.region.ToLower();
            }
            db.Reset();
            db.deviceId = Cloud.deviceId;
            if(Cloud.expired && !Cloud.isDealer) {
                Veil.ShowMessage("You need Pro license to use the Windows version of the software!", onSelect: (confirm) => {
                    Application.OpenURL("https://www.pos-cloud.example/#plans");
                    operatorLoginScreen.Hide();
                    Logout();
                });
            } else {
                if(Cloud.offline) {
                    Veil.ShowMessage("You are working in offline mode", 2);
                }
                db.Load(loginResponse.version, (bool success) => {
                    fiscalPrinterSync.Init();
                    if(success) {
                        RemoveUnusedImages();
                        if(Cloud.isAudit) {
                            Cloud.op = new Operator();
                            operatorLoginScreen.Hide();
                            topBar.Show();
                        } else if(Cloud.expired) {
                            ShowDaisyAd(loginResponse.ad);
                        } else {
                            operatorLoginScreen.Show();
                        }
                    } else {
                        Veil.ShowMessage("Fatal error!\nCannot load database!");
                    }
                });
            }
        }

        public void Logout() {
            subscriptionScreen.LogOperator(OperatorLogInfo.Action.Logout);
            if(adTimer != null) {
                adTimer.Dispose();
                adTimer = null;
            }
            if(pingTimer != null) {
                pingTimer.Dispose();
                pingTimer = null;
            }
            mainMenu.currentMenu = null;
            mainMenu.Refresh();
            deviceManager.Save();
            Cloud.account = "";
            Cloud.sub = 0;
            Cloud.credits = 0;
            Cloud.op = null;
            Cloud.token = "";
            Cloud.isDealer = false;
            Cloud.expired = false;
            Cloud.isAudit = false;
            Cloud.offline = false;
            Cloud.printerSerial = "";
            topBar.Hide();
            for(int i=0;i<loginScreen.transform.parent.childCount;i++) {
                Screen screen = loginScreen.transform.parent.GetChild(i).GetComponent<Screen>();
                if(screen != null) {
                    screen.Hide();
                }
            }
            fiscal.Disconnect();
            loginScreen.Show();
        }

        private void OnOperatorLoginSuccess() {
            if (pingTimer == null) {
                float pingTime = RemoteSettings.GetFloat("pingTime");
                if (pingTime <= 0) {
                    pingTime = 120;
                }
                pingTimer = Observable.Interval(System.TimeSpan.FromSeconds(pingTime)).Subscribe(_ => {
                    (DB.current as CloudDB).Ping((bool success) => {
                        if (!success) {
                            Logout();
                        }
                    });
                }).AddTo(this);
                (DB.current as CloudDB).Ping((bool success) => {
                    if (!success) {
                        Logout();
                    }
                });
            }

            operatorLoginScreen.Hide();
            topBar.Show();
            fiscalPrinterScreen.Init();
            fiscal.Init();

            dashboardScreen.Show();

            syncLogs.Init(() => {
                subscriptionScreen.LogOperator(OperatorLogInfo.Action.Login);
            });
        }

        private void Update() {
#if UNITY_ANDROID
            if (Input.GetKeyDown(KeyCode.Escape)) {
                if (loginScreen.gameObject.activeSelf) {
                    Application.Quit();
                } else if (operatorLoginScreen.gameObject.activeSelf) {
                    Logout();
                }
            }
#endif
        }

        private void OnApplicationQuit() {
            subscriptionScreen.LogOperator(OperatorLogInfo.Action.Logout);
            fiscal.Disconnect();
        }

        private void InitSingletons() {
            var singletons = new System.Collections.Generic.Dictionary<Type, object>();
            foreach (Type type in Assembly.GetExecutingAssembly().GetTypes()) {
                if (type.GetCustomAttributes(typeof(SingletonAttribute), true).Length > 0) {
                    var objects = Resources.FindObjectsOfTypeAll(type);
                    if(objects.Length > 0) {
                        singletons.Add(type, objects[0]);
                    }
                }
            }
            foreach(var mb in ui.GetComponentsInChildren<MonoBehaviour>(true).Concat(GetComponentsInChildren<MonoBehaviour>(true)).ToArray()) {
                if(mb == null || mb.GetType() == null)
                    continue;
                foreach(var field in mb.GetType().GetFields()) {
                    SingletonAttribute attribute = field.GetCustomAttribute(typeof(SingletonAttribute)) as SingletonAttribute;
                    if(attribute != null) {
                        if(singletons.ContainsKey(field.FieldType)) {
                            field.SetValue(mb, singletons[field.FieldType]);
                        }
                    }
                }
            }
        }

        protected void CheckFolders() {
            string path = Application.persistentDataPath + "/" + Cloud.account;
            if(!Directory.Exists(path)) {
                Directory.CreateDirectory(path);
            }

            path = Application.persistentDataPath + "/" + Cloud.account + "/csv";
            if(!Directory.Exists(path)) {
                Directory.CreateDirectory(path);
            }

            path = Application.persistentDataPath + "/" + Cloud.account + "/logs";
            if(!Directory.Exists(path)) {
                Directory.CreateDirectory(path);
            }
        }

        protected void CheckPrinters() {
            foreach(var item in deviceManager.data.workplaces) {
                if(item.id.Equals(Cloud.deviceId)) {
                    if(!string.IsNullOrEmpty(deviceManager.data.fiscalInfo.serial) && !item.serial.Equals(deviceManager.data.fiscalInfo.serial)) {
                        fiscalPrinterScreen.ResetLink();
                    } else if(string.IsNullOrEmpty(deviceManager.data.fiscalInfo.serial) && !item.serial.Equals(deviceManager.data.fiscalInfo.serial)) {
                        deviceManager.data.fiscalInfo = new FiscalPrinter.Info();
                        deviceManager.data.fiscalInfo.serial = item.serial;
                        deviceManager.Save();
                    }
                }
            }
        }

        protected void RemoveUnusedImages() {
            List<string> images = new List<string>();
            foreach (var item in DB.current.data.items) {
                if (!string.IsNullOrEmpty(item.img)) {
                    images.Add(item.img);
                }
            }
            foreach (var category in DB.current.data.categories) {
                if (!string.IsNullOrEmpty(category.img)) {
                    images.Add(category.img);
                }
            }

            string path = Application.persistentDataPath + "/" + Cloud.account + "/images";
            if(!Directory.Exists(path)) {
                Directory.CreateDirectory(path);
            }
            var info = new DirectoryInfo(path);
            var files = info.GetFiles("*.*");
            foreach(var file in files) {
                if(!images.Contains(file.Name) && DateTime.Now - file.CreationTime > TimeSpan.FromHours(3)) {
                    File.Delete(file.FullName);
                }
            }
        }

        protected void ShowBanner() {
            if (bannerView == null) {
                return;
            }
            if (Time.time - lastAdRequest < 10f) {
                return;
            }
            lastAdRequest = Time.time;
            bannerView.LoadAd(adBuilder.Build());
        }

        public void ShowInterstitial() {
        }

        #region Daisy Ad image
        protected void ShowDaisyAd(long lastModified) {
            string filename = "daisy_" + Cloud.region + ".jpg";
            string path = Application.persistentDataPath + "/" + filename;
            if (deviceManager.data.ad == 0 || deviceManager.data.ad != lastModified || !File.Exists(path)) {
                DownloadFile.Start(filename, "ads", (data) => {
                    deviceManager.data.ad = lastModified;
                    deviceManager.Save();
                    if (data != null && data.Length > 0) {
                        SetAdImage(path, data, lastModified, true);
                    }
                });
                return;
            }
            SetAdImage(path, File.ReadAllBytes(path), lastModified);
        }

        protected void SetAdImage(string path, byte[] data, long lastModified, bool overwrite = false) {
            var texture = new Texture2D(2, 2);
            if(texture.LoadImage(data)) {
                texture.wrapMode = TextureWrapMode.Clamp;
                texture.Apply();
                if (overwrite) {
                    File.WriteAllBytes(path, data);
                }
                imageAd.sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), Vector2.one * 0.5f);
                imageAd.preserveAspect = true;
                imageAd.transform.parent.gameObject.SetActive(true);
            }
        }

        public void HideDaisyAd() {
            imageAd.transform.parent.gameObject.SetActive(false);
            operatorLoginScreen.Show();
        }

        public void OpenAdUrl() {
            if(Cloud.region.Equals("ro")) {
                Application.OpenURL("https://www.printer-partner-ro.example/");
            } else {
                Application.OpenURL("https://www.printer-partner.example/");
            }
        }
        #endregion
        #region Ad callbacks
        public void HandleOnDaisyAdLoaded(object sender, EventArgs args) {
        }

        public void HandleOnAdLoaded(object sender, EventArgs args) {
        }

        public void HandleOnAdFailedToLoad(object sender, AdFailedToLoadEventArgs args) {
            Observable.Timer(System.TimeSpan.FromSeconds(30)).Subscribe(_ => {
                ShowBanner();
            });
        }

        public void HandleOnAdOpened(object sender, EventArgs args) {

        }

        public void HandleOnAdClosed(object sender, EventArgs args) {

        }

        public void HandleOnAdLeavingApplication(object sender, EventArgs args) {

        }

        public void HandleOnInterstitialLoaded(object sender, EventArgs args) {
            if(interstitialAd != null) {
                interstitialAd.Show();
            }
        }

        public void HandleOnInterstitialFailedToLoad(object sender, AdFailedToLoadEventArgs args) {

        }
        #endregion
    }
}
