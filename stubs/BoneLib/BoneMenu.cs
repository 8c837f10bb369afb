// Stand-in for BoneLib's BoneMenu: a tree of pages holding named elements (functions, toggles,
// numbers, choices, text and links to sub-pages) with the page that is open now. The host lists
// Menu.CurrentPage, selects elements and sets their values the way the in-game panel would.
using Il2CppSLZ.Bonelab;
using UnityEngine;

namespace BoneLib.BoneMenu
{
    public static class Menu
    {
        public static Page CurrentPage { get; private set; } = Page.Root;
        public static void OpenPage(Page page)
        {
            CurrentPage = page ?? Page.Root;
        }
    }

    public class Page
    {
        public static Page Root { get; } = new("BoneMenu", Color.white, 0, null);

        private Page(string name, Color color, int maxElements, Page parent)
        {
            Name = name; Color = color; MaxElements = maxElements; Parent = parent;
        }

        public string Name { get; set; }
        public Color Color { get; set; }
        public Texture2D Logo { get; set; }
        public int MaxElements { get; }
        public Page Parent { get; }
        public List<Element> Elements { get; } = new();

        public Page CreatePage(string name, Color color, int maxElements = 0, bool createLink = true)
        {
            var page = new Page(name, color, maxElements, this);
            if (createLink) Add(new PageLinkElement(name, color, page));
            return page;
        }

        public void RemovePage(Page page)
        {
            Elements.RemoveAll(element => element is PageLinkElement link && link.LinkedPage == page);
            if (ReferenceEquals(Menu.CurrentPage, page)) Menu.OpenPage(this);
        }

        public void RemoveAll() => Elements.Clear();

        public FunctionElement CreateFunction(string name, Color color, Action callback) => Add(new FunctionElement(name, color, callback));
        public BoolElement CreateBool(string name, Color color, bool value, Action<bool> callback) => Add(new BoolElement(name, color, value, callback));
        public StringElement CreateString(string name, Color color, string value, Action<string> callback) => Add(new StringElement(name, color, value, callback));
        public EnumElement CreateEnum(string name, Color color, Enum value, Action<Enum> callback) => Add(new EnumElement(name, color, value, callback));

        public FloatElement CreateFloat(string name, Color color, float startValue, float increment, float minValue, float maxValue, Action<float> callback) =>
            Add(new FloatElement(name, color, startValue, increment, minValue, maxValue, callback));

        public IntElement CreateInt(string name, Color color, int startValue, int increment, int minValue, int maxValue, Action<int> callback) =>
            Add(new IntElement(name, color, startValue, increment, minValue, maxValue, callback));

        private T Add<T>(T element) where T : Element
        {
            Elements.Add(element);
            return element;
        }
    }

    public abstract class Element
    {
        protected Element(string name, Color color) { ElementName = name; ElementColor = color; }
        public string ElementName { get; set; }
        public Color ElementColor { get; set; }
        public virtual void OnElementSelected() { }
    }

    public sealed class FunctionElement : Element
    {
        private readonly Action _callback;
        public FunctionElement(string name, Color color, Action callback) : base(name, color) => _callback = callback;
        public override void OnElementSelected() => _callback?.Invoke();
    }

    public sealed class PageLinkElement : Element
    {
        public PageLinkElement(string name, Color color, Page page) : base(name, color) => LinkedPage = page;
        public Page LinkedPage { get; }
        public override void OnElementSelected() => Menu.OpenPage(LinkedPage);
    }

    public sealed class BoolElement : Element
    {
        private readonly Action<bool> _callback;
        public BoolElement(string name, Color color, bool value, Action<bool> callback) : base(name, color) { Value = value; _callback = callback; }
        public bool Value { get; set; }

        public override void OnElementSelected()
        {
            Value = !Value;
            _callback?.Invoke(Value);
        }
    }

    // The text is typed into Value; selecting the element submits it.
    public sealed class StringElement : Element
    {
        private readonly Action<string> _callback;
        public StringElement(string name, Color color, string value, Action<string> callback) : base(name, color) { Value = value ?? string.Empty; _callback = callback; }
        public string Value { get; set; }
        public override void OnElementSelected() => _callback?.Invoke(Value);
    }

    public sealed class EnumElement : Element
    {
        private readonly Action<Enum> _callback;
        public EnumElement(string name, Color color, Enum value, Action<Enum> callback) : base(name, color) { Value = value; _callback = callback; }
        public Enum Value { get; private set; }

        public void GetNext() => Step(1);
        public override void OnElementSelected() => GetNext();

        private void Step(int direction)
        {
            Array values = Enum.GetValues(Value.GetType());
            int index = Array.IndexOf(values, Value);
            Value = (Enum)values.GetValue(((index + direction) % values.Length + values.Length) % values.Length);
            _callback?.Invoke(Value);
        }
    }

    // Setting Value clamps it to the range and reports it, as stepping does.
    public sealed class FloatElement : Element
    {
        private readonly float _step, _min, _max;
        private readonly Action<float> _callback;
        private float _value;

        public FloatElement(string name, Color color, float startValue, float increment, float minValue, float maxValue, Action<float> callback) : base(name, color)
        {
            _step = increment; _min = minValue; _max = maxValue; _value = Math.Clamp(startValue, minValue, maxValue); _callback = callback;
        }

        public float Value
        {
            get => _value;
            set { _value = Math.Clamp(value, _min, _max); _callback?.Invoke(_value); }
        }

        public void Increment() => Value = _value + _step;
        public void Decrement() => Value = _value - _step;
    }

    public sealed class IntElement : Element
    {
        private readonly int _step, _min, _max;
        private readonly Action<int> _callback;
        private int _value;

        public IntElement(string name, Color color, int startValue, int increment, int minValue, int maxValue, Action<int> callback) : base(name, color)
        {
            _step = increment; _min = minValue; _max = maxValue; _value = Math.Clamp(startValue, minValue, maxValue); _callback = callback;
        }

        public int Value
        {
            get => _value;
            set { _value = Math.Clamp(value, _min, _max); _callback?.Invoke(_value); }
        }

        public void Increment() => Value = _value + _step;
        public void Decrement() => Value = _value - _step;
    }

    // The game's preferences panel that shows BoneMenu; the mod reaches these fields by reflection.
    internal static class MenuBootstrap
    {
        public static PanelView panelView;
        public static GameObject background;

        static MenuBootstrap()
        {
            UIRig.Created += Attach;
            if (UIRig.Instance != null) Attach(UIRig.Instance);
        }

        private static void Attach(UIRig rig)
        {
            panelView = rig.popUpMenu?.preferencesPanelView;
            background = rig.popUpMenu?.background;
        }
    }
}
