// Stand-in for the game's own classes (players, lipsync, the settings menus) and its content, built in code for the example host and the tests.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Dissonance;
using Dissonance.Audio.Capture;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class PlayerLooks : MonoBehaviour {
    public bool remoteMode;

    public void SetBodyToRemoteMode() => remoteMode = true;
    public void SetBodyToLocalMode() => remoteMode = false;
}

public class PlayerCharacter : NetworkBehaviour {
    public PlayerLooks looks;
    public PlayerLips lips;
}

public class PlayerLips : MonoBehaviour {
    public PlayerCharacter playerCharacter;
    public float amplitude;
    public Transform lipTransform;

    /// <summary>
    /// The game's lipsync: the mouth opens by the amplitude.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() {
        if (lipTransform != null) lipTransform.localScale = new Vector3(1f, 1f + amplitude, 1f);
    }
}

public class LocalizedText : MonoBehaviour {
    public enum DisplayType { Normal, NoColor }

    public void Change(string text, DisplayType displayType) => GetComponent<TMP_Text>().text = text;
}

public enum SettingsType { }

/// <summary>
/// The game's own rows are drawn by the renderer; the methods the plug-in patches do nothing here.
/// </summary>
public class SettingsRow : MonoBehaviour {
    public SettingsType settingsType;
    public bool wrap = true;
    public SettingsMenu settingsMenu;
    public TMP_Text label0, label1, label2;
    public LocalizedText arrayLabel, sliderLabel;
    public Button leftButton, rightButton;
    public Slider slider;
    public SettingsRow selectOnUp, selectOnDown;

    [MethodImpl(MethodImplOptions.NoInlining)] public void Start() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnEnable() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void Refresh() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void ActionCycle(int delta) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void ActionSelect(int valueIndex) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void ActionNavigate() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void ActionSetFromSlider() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void ActionBack() { }

    public void SetNavigation(SettingsRow up, SettingsRow down) {
        selectOnUp = up;
        selectOnDown = down;
    }

    public void SetUnderlineSingle(TMP_Text text, bool on) => text.underline = on;
}

public class SettingsCatagory : MonoBehaviour {
    public Il2CppReferenceArray<SettingsRow> rows;
    public Button catagoryButton;
}

public class SettingsMenu : MonoBehaviour {
    public SettingsCatagory catagoryGeneral, catagoryGraphics, catagoryAudio, catagoryControls;
    public List<Button> buttonList = new();

    private void SwapToCatagory(SettingsCatagory catagory) {
        foreach (var shown in GetComponentsInChildren<SettingsCatagory>(true)) shown.gameObject.SetActive(shown == catagory);
    }

    public void NavigateToCatagory(SettingsCatagory catagory) => SwapToCatagory(catagory);
    public void GoBackFromCatagory() => SwapToCatagory(null);
}

public class MainMenuManager : MonoBehaviour {
    public SettingsMenu settingsMenu;

    [MethodImpl(MethodImplOptions.NoInlining)] public void Awake() { }
}

public class WorldMenuManager : MonoBehaviour {
    public SettingsMenu settingsMenu;

    [MethodImpl(MethodImplOptions.NoInlining)] public void Awake() { }
}

/// <summary>
/// The game's content: a main menu, a pause menu and a world with a local and a remote player,
/// the voice chat and the mixer groups.
/// </summary>
public sealed class GameContent {
    public MainMenuManager MainMenu;
    public WorldMenuManager PauseMenu;
    public PlayerCharacter LocalPlayer, RemotePlayer;
    public DissonanceComms Comms;

    public static GameContent Build() {
        new AudioMixerGroup("Self Voice");
        new AudioMixerGroup("Voice");

        var main = new GameObject("Main Menu");
        main.SetActive(false);
        var mainManager = main.AddComponent<MainMenuManager>();
        mainManager.settingsMenu = Menu(main.transform);
        main.SetActive(true);

        var world = new GameObject("World Menu");
        world.SetActive(false);
        var worldManager = world.AddComponent<WorldMenuManager>();
        worldManager.settingsMenu = Menu(world.transform);
        world.SetActive(true);

        var comms = new GameObject("Voice Chat").AddComponent<DissonanceComms>();
        comms.MicrophoneCapture = comms.gameObject.AddComponent<BasicMicrophoneCapture>();

        return new GameContent {
            MainMenu = mainManager, PauseMenu = worldManager, Comms = comms,
            LocalPlayer = Player("Local Player", true, new Vector3(0f, 0f, 0f)),
            RemotePlayer = Player("Remote Player", false, new Vector3(3f, 0f, 0f)),
        };
    }

    private static GameObject Child(string name, Transform parent) {
        var obj = new GameObject(name);
        obj.transform.SetParent(parent, false);
        return obj;
    }

    private static PlayerCharacter Player(string name, bool local, Vector3 at) {
        var player = new GameObject(name).AddComponent<PlayerCharacter>();
        player.isLocalPlayer = local;
        player.transform.position = at;
        player.looks = player.gameObject.AddComponent<PlayerLooks>();
        player.looks.remoteMode = !local;
        var head = Child("Head", player.transform).transform;
        head.localPosition = new Vector3(0f, 1.6f, 0f);
        if (local) Child("Camera", head).AddComponent<Camera>();
        player.lips = Child("Lips", head).AddComponent<PlayerLips>();
        player.lips.playerCharacter = player;
        player.lips.lipTransform = player.lips.transform;
        return player;
    }

    private static SettingsMenu Menu(Transform root) {
        var menu = Child("Settings", root).AddComponent<SettingsMenu>();
        var sidebar = new GameObject("Sidebar", typeof(RectTransform)).transform;
        sidebar.SetParent(menu.transform, false);

        SettingsCatagory Category(string title, params int[] types) {
            var holder = Child(title, sidebar).transform;
            holder.localPosition = new Vector3(0f, -60f * (sidebar.childCount - 1), 0f);
            var button = Child("Button", holder).AddComponent<Button>();
            button.gameObject.AddComponent<EventTrigger>().triggers.Add(new EventTrigger.Entry { eventID = EventTriggerType.Select });
            Text(Child("Label", button.transform), title);
            menu.buttonList.Add(button);

            var category = Child(title + " Settings", menu.transform).AddComponent<SettingsCatagory>();
            category.gameObject.SetActive(false);
            category.catagoryButton = button;
            category.rows = new Il2CppReferenceArray<SettingsRow>(
                types.Select((type, i) => Row(category.transform, menu, (SettingsType)type, i)).ToArray());
            Child("Reset", category.transform).AddComponent<Button>().onClick.persistentCalls.Add("ActionResetControls");
            return category;
        }

        menu.catagoryGeneral = Category("General", 10, 11);
        menu.catagoryGraphics = Category("Graphics", 30, 31, 32, 33, 34, 35);
        menu.catagoryAudio = Category("Audio", 20, 21);
        menu.catagoryControls = Category("Controls", 40, 41, 42, 43, 44);
        return menu;
    }

    /// <summary>
    /// Every row holds every part, so any row serves as a template.
    /// </summary>
    private static SettingsRow Row(Transform parent, SettingsMenu menu, SettingsType type, int index) {
        var row = Child("Row " + (int)type, parent).AddComponent<SettingsRow>();
        row.transform.localPosition = new Vector3(0f, -50f * index, 0f);
        row.settingsType = type;
        row.settingsMenu = menu;
        Text(Child("Title", row.transform), "SETTING " + (int)type);
        row.label0 = Text(Child("Label0", row.transform), "");
        row.label1 = Text(Child("Label1", row.transform), "");
        row.label2 = Text(Child("Label2", row.transform), "");
        row.arrayLabel = Text(Child("Value", row.transform), "").GetComponent<LocalizedText>();
        row.sliderLabel = Text(Child("SliderValue", row.transform), "").GetComponent<LocalizedText>();
        row.leftButton = Child("Left", row.transform).AddComponent<Button>();
        row.rightButton = Child("Right", row.transform).AddComponent<Button>();
        row.slider = Child("Slider", row.transform).AddComponent<Slider>();
        return row;
    }

    private static TMP_Text Text(GameObject obj, string text) {
        var shown = obj.AddComponent<TMP_Text>();
        obj.AddComponent<LocalizedText>();
        shown.text = text;
        return shown;
    }
}
