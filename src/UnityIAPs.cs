using UnityEngine;

/// <summary>
/// Scene component that owns the purchase side: the IAPManager (Google billing), the trial timer
/// with its nags, and the nag, expired, wait and error menus (scene objects, shown and hidden with
/// SetActive; their IAPMenuButtons send OnPurchasePressed, OnRestorePressed or OnClosePressed to
/// this object). The full game is unlocked only when billing reports the purchase. That state is
/// not stored: billing is asked again at every start.
/// </summary>
public class UnityIAPs : MonoBehaviour {
    public string publicKey;
    public string fullGameSKU;          // google play sku
    public float trialLength = 3600f;   // seconds of trial play
    public int nagCount = 3;            // nag menus, spread evenly over the trial

    public GameObject nagMenu;
    public GameObject expiredMenu;
    public GameObject waitIcon;
    public GameObject errorMenu;

    /// <summary>
    /// True while any of the menus (or the wait icon) is up; the trial timer halts meanwhile.
    /// </summary>
    public bool menuIsActive = false;

    private IAPManager iapManager;
    private UnityGame theGame;

    private bool isFullGameUnlocked = false;
    private bool isTrialTimerRunning = false;
    private bool isTrialTimerPaused = false;
    private float trialTimeRemaining;
    private int nagsRemaining;

    // The wait and expired states hold even without a menu object; a nag or error menu that has
    // no object is not shown, since nothing could close it.
    private bool isWaiting = false;
    private bool isExpired = false;
    private bool isNagMenuShown = false;
    private bool isErrorMenuShown = false;
    private bool isLocked = false;

    void Awake() {
        trialTimeRemaining = PlayerPrefs.GetFloat("TrialTimeRemaining", trialLength);
        nagsRemaining = PlayerPrefs.GetInt("TrialNagsRemaining", nagCount);

        _SetMenu(nagMenu, false);
        _SetMenu(expiredMenu, false);
        _SetMenu(waitIcon, false);
        _SetMenu(errorMenu, false);

        _InitExternalInterface();
    }
    void Start() {
        theGame = FindObjectOfType<UnityGame>();
        iapManager = new IAPManager(publicKey, fullGameSKU, theGame, this);
        iapManager.AddEventListeners();
    }
    void OnApplicationQuit() {
        iapManager.RemoveEventListeners();
        iapManager.OnApplicationQuit();
    }
    void Update() {
        if (isFullGameUnlocked || !isTrialTimerRunning || isTrialTimerPaused || menuIsActive) {
            return;
        }

        trialTimeRemaining -= Time.deltaTime;
        if (trialTimeRemaining <= 0f) {
            trialTimeRemaining = 0f;
            isTrialTimerRunning = false;
            _ShowExpiredMenu();
        } else if (nagsRemaining > 0 && trialTimeRemaining <= trialLength * nagsRemaining / (nagCount + 1)) {
            // with 3 nags in a 3600 s trial they come at 2700, 1800 and 900 s left
            nagsRemaining--;
            isNagMenuShown = _SetMenu(nagMenu, true);
            _UpdateMenuState();
        }
    }

    void _InitExternalInterface() {
        ExternalInterface.RegisterPurchaseGame(_PurchaseGame);
        ExternalInterface.RegisterRestorePurchase(_RestorePurchase);
        ExternalInterface.RegisterStartTrialTimer(_StartTrialTimer);
        ExternalInterface.RegisterStopTrialTimer(_StopTrialTimer);
        ExternalInterface.RegisterPauseTrialTimer(_PauseTrialTimer);
        ExternalInterface.RegisterResumeTrialTimer(_ResumeTrialTimer);
        ExternalInterface.RegisterIsFullGameUnlocked(_IsFullGameUnlocked);
    }

    void _PurchaseGame() {
        _ShowWaitIcon();
        iapManager.PurchaseProduct(fullGameSKU);
    }
    void _RestorePurchase() {
        _ShowWaitIcon();
        iapManager.RestorePurchase();
    }
    /// <summary>
    /// Once the trial time is used up, starting the timer shows the expired menu again.
    /// </summary>
    void _StartTrialTimer() {
        if (isFullGameUnlocked) {
            return;
        }
        if (trialTimeRemaining <= 0f) {
            _ShowExpiredMenu();
            return;
        }
        isTrialTimerRunning = true;
        isTrialTimerPaused = false;
    }
    void _StopTrialTimer() {
        isTrialTimerRunning = false;
    }
    void _PauseTrialTimer() {
        isTrialTimerPaused = true;
    }
    void _ResumeTrialTimer() {
        isTrialTimerPaused = false;
    }
    bool _IsFullGameUnlocked() {
        return isFullGameUnlocked;
    }

    // menu buttons
    void OnPurchasePressed() {
        _PurchaseGame();
    }
    void OnRestorePressed() {
        _RestorePurchase();
    }
    /// <summary>
    /// Closes the nag and error menus; the expired menu stays until the game is bought.
    /// </summary>
    void OnClosePressed() {
        HideNagMenu();
        isErrorMenuShown = _SetMenu(errorMenu, false);
        _UpdateMenuState();
    }

    // called by IAPManager
    /// <summary>
    /// The error replaces the wait icon, which some failures leave up.
    /// </summary>
    public void ShowErrorMenu(string error) {
        LogMessage("error: " + error);
        isWaiting = _SetMenu(waitIcon, false);
        isErrorMenuShown = _SetMenu(errorMenu, true);
        if (isErrorMenuShown) {
            foreach (IAPErrorText t in errorMenu.GetComponentsInChildren<IAPErrorText>()) {
                t.SetErrorText(error);
            }
        }
        _UpdateMenuState();
    }
    public void LogMessage(string message) {
        Debug.Log("IAPs: " + message);
    }
    public void LockGame(bool shouldLock) {
        isLocked = shouldLock;
        theGame.LockGame(shouldLock);
    }
    public void UnlockFullGame() {
        isFullGameUnlocked = true;
        isTrialTimerRunning = false;
        isExpired = false;
        isWaiting = false;
        isNagMenuShown = false;
        _SetMenu(waitIcon, false);
        _SetMenu(nagMenu, false);
        _SetMenu(expiredMenu, false);
        _UpdateMenuState();
    }
    public void HideWaitIcon() {
        isWaiting = _SetMenu(waitIcon, false);
        _UpdateMenuState();
    }
    public void HideNagMenu() {
        isNagMenuShown = _SetMenu(nagMenu, false);
        _UpdateMenuState();
    }
    public void HideExpiredMenu() {
        isExpired = _SetMenu(expiredMenu, false);
        _UpdateMenuState();
    }
    public float GetTimeRemaining() {
        return trialTimeRemaining;
    }
    public int GetNagsRemaining() {
        return nagsRemaining;
    }
    /// <summary>
    /// Stores the trial's progress; UnityGame calls this on every autosave.
    /// </summary>
    public void Save() {
        PlayerPrefs.SetFloat("TrialTimeRemaining", trialTimeRemaining);
        PlayerPrefs.SetInt("TrialNagsRemaining", nagsRemaining);
    }

    void _ShowWaitIcon() {
        isWaiting = true;
        _SetMenu(waitIcon, true);
        _UpdateMenuState();
    }
    void _ShowExpiredMenu() {
        isExpired = true;
        _SetMenu(expiredMenu, true);
        _UpdateMenuState();
    }
    /// <summary>
    /// Returns whether the menu is now shown: false when hiding or when there is no menu object.
    /// </summary>
    bool _SetMenu(GameObject menu, bool show) {
        if (menu == null) {
            return false;
        }
        menu.SetActive(show);
        return show;
    }
    /// <summary>
    /// The wait icon, the expired menu and the nag menu lock the game; the error menu does not
    /// (IAPManager unlocks before reporting an empty restore).
    /// </summary>
    void _UpdateMenuState() {
        bool shouldLock = isWaiting || isExpired || isNagMenuShown;
        menuIsActive = shouldLock || isErrorMenuShown;
        if (shouldLock != isLocked) {
            LockGame(shouldLock);
        }
    }
}
