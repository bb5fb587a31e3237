// Stand-in for the menu plug-in (com.rendaro.bigmenu): its API keeps each registered page and its items, so the host can show and set them.
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using BigMenu.Api;

namespace BigMenu {
    [BepInPlugin("com.rendaro.bigmenu", "BigMenu", "1.0.0")]
    public class BigMenuPlugin : BasePlugin {
        public override void Load() { }
    }

    public static class BigMenuApi {
        public static readonly List<MenuPage> Pages = new();

        public static MenuPage Register(string title) {
            var page = new MenuPage(title);
            Pages.Add(page);
            return page;
        }
    }
}

namespace BigMenu.Api {
    public sealed class MenuPage {
        internal MenuPage(string title) { Title = title; }

        public string Title { get; }
        public List<MenuItem> Items { get; } = new();

        public MenuPage AddToggle(string title, Func<bool> get, Action<bool> set)
            => Add(new MenuItem(title, 1f, () => get() ? 1f : 0f, v => set(v != 0f), () => get() ? "ON" : "OFF"));

        public MenuPage AddChoice(string title, string[] options, Func<int> getIndex, Action<int> setIndex)
            => AddChoice(title, () => options, getIndex, setIndex);

        public MenuPage AddChoice(string title, Func<string[]> options, Func<int> getIndex, Action<int> setIndex)
            => Add(new MenuItem(title, 1f, () => getIndex(),
                v => setIndex(Math.Clamp((int)v, 0, options().Length - 1)),
                () => options()[Math.Clamp(getIndex(), 0, options().Length - 1)]));

        public MenuPage AddSlider(string title, float min, float max, float step, Func<float> get, Action<float> set, string format, string suffix)
            => Add(new MenuItem(title, step, get, v => set(Math.Clamp(v, min, max)), () => get().ToString(format) + suffix));

        private MenuPage Add(MenuItem item) {
            Items.Add(item);
            return this;
        }
    }

    /// <summary>
    /// A toggle's value is 1 or 0, a choice's its index, a slider's its value; Set keeps choices
    /// within the list and sliders within min..max.
    /// </summary>
    public sealed class MenuItem {
        private readonly Func<float> get;
        private readonly Action<float> set;
        private readonly Func<string> label;

        internal MenuItem(string title, float step, Func<float> get, Action<float> set, Func<string> label) {
            Title = title;
            Step = step;
            this.get = get;
            this.set = set;
            this.label = label;
        }

        public string Title { get; }
        public float Step { get; }
        public float Value => get();
        public string Label => label();

        public void Set(float value) => set(value);
    }
}
