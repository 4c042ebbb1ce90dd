// Stand-in for Unity's UI Toolkit (UnityEngine.UIElements): UIDocument loads its UXML into a VisualElement tree; queries,
// class lists, inline styles, enabled state, focus, the scheduler and events work without layout or rendering.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace UnityEngine.UIElements
{
    // ---------------- events ----------------
    public abstract class CallbackEventHandler
    {
        private readonly List<(Type type, Delegate callback, Action<EventBase> invoke, TrickleDown phase)> _callbacks = new();

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase<TEventType>, new()
            => _callbacks.Add((typeof(TEventType), callback, e => callback((TEventType)e), useTrickleDown));
        public void UnregisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase<TEventType>, new()
            => _callbacks.RemoveAll(c => c.type == typeof(TEventType) && c.callback.Equals(callback) && c.phase == useTrickleDown);

        internal void HandleEvent(EventBase evt, TrickleDown phase)
        {
            foreach (var c in _callbacks.ToArray())
                if (c.phase == phase && c.type == evt.GetType()) c.invoke(evt);
        }
    }
    public abstract class Focusable : CallbackEventHandler
    {
        public virtual void Focus() { }
    }
    public delegate void EventCallback<in TEventType>(TEventType evt);
    public enum TrickleDown { NoTrickleDown, TrickleDown }
    public abstract class EventBase
    {
        public bool isPropagationStopped { get; private set; }
        public void StopPropagation() => isPropagationStopped = true;
    }
    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
        /// <summary>
        /// Returns a new event on every call; Unity hands out pooled instances and reuses them once
        /// they are released.
        /// </summary>
        public static T GetPooled() => new T();
    }
    public class NavigationMoveEvent : EventBase<NavigationMoveEvent> { }
    public class ClickEvent : EventBase<ClickEvent> { }
    public class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        public T previousValue { get; protected set; }
        public T newValue { get; protected set; }
        public static ChangeEvent<T> GetPooled(T previousValue, T newValue)
        {
            var evt = GetPooled();
            evt.previousValue = previousValue;
            evt.newValue = newValue;
            return evt;
        }
    }

    // ---------------- elements ----------------
    public class VisualElement : Focusable, IResolvedStyle, IVisualElementScheduler
    {
        private sealed class ScheduledItem : IVisualElementScheduledItem { public VisualElement Element; public Action Action; }
        // Execute runs its action at the next Update of the document the element is attached to.
        private static readonly List<ScheduledItem> s_scheduled = new();

        internal readonly List<VisualElement> _children = new();
        private readonly List<string> _classes = new();
        private readonly InlineStyle _style = new();
        internal VisualElement _parent;
        internal IPanel _panel; // set on a document's root while the document is enabled
        private bool _enabledSelf = true;

        public string name { get; set; }
        public PickingMode pickingMode { get; set; }
        public IStyle style => _style;
        public IResolvedStyle resolvedStyle => this;
        public IPanel panel
        {
            get
            {
                var top = this;
                while (top._parent != null) top = top._parent;
                return top._panel;
            }
        }
        public VisualElement parent => _parent;
        public virtual VisualElement contentContainer => this;
        public IVisualElementScheduler schedule => this;
        public bool enabledSelf => _enabledSelf;
        public bool enabledInHierarchy => _enabledSelf && (_parent == null || _parent.enabledInHierarchy);
        public Rect worldBound => default; // no layout

        public void Add(VisualElement child)
        {
            child._parent?._children.Remove(child);
            var container = contentContainer;
            container._children.Add(child);
            child._parent = container;
        }
        public void Clear()
        {
            var container = contentContainer;
            foreach (var child in container._children) child._parent = null;
            container._children.Clear();
        }
        public IEnumerable<VisualElement> Children() => contentContainer._children;
        public void SetEnabled(bool value) => _enabledSelf = value;

        public void AddToClassList(string className)
        {
            if (!_classes.Contains(className)) _classes.Add(className);
        }
        public void RemoveFromClassList(string className) => _classes.Remove(className);
        public void EnableInClassList(string className, bool enable)
        {
            if (enable) AddToClassList(className);
            else RemoveFromClassList(className);
        }
        public bool ClassListContains(string cls) => _classes.Contains(cls);

        public override void Focus()
        {
            // Any element of an attached tree becomes focused, with no check that it can take
            // focus and no focus events sent; Unity's Focus checks the element can grab focus and
            // dispatches focus-out and focus-in events.
            if (panel is { } p) p.focusController.focusedElement = this;
        }

        /// <summary>Trickles down from the root to this element, then bubbles back up, until a callback stops it.</summary>
        public void SendEvent(EventBase e)
        {
            // The event is dispatched at once, even when the element sits outside any panel; Unity
            // sends an element's events only through its panel, so those of a detached element
            // reach no callback.
            var path = new List<VisualElement>();
            for (var v = this; v != null; v = v._parent) path.Add(v);
            for (var i = path.Count - 1; i >= 0 && !e.isPropagationStopped; i--) path[i].HandleEvent(e, TrickleDown.TrickleDown);
            for (var i = 0; i < path.Count && !e.isPropagationStopped; i++) path[i].HandleEvent(e, TrickleDown.NoTrickleDown);
        }

        // No layout: display mirrors the inline value (unset counts as Flex), sizes the inline pixel value (else NaN).
        DisplayStyle IResolvedStyle.display => _style.display.keyword == StyleKeyword.Undefined ? _style.display.value
            : _classes.Any(VisualTreeAsset.HiddenClasses.Contains) ? DisplayStyle.None : DisplayStyle.Flex;
        float IResolvedStyle.width => Pixels(_style.width);
        float IResolvedStyle.height => Pixels(_style.height);
        private static float Pixels(StyleLength l) => l.keyword == StyleKeyword.Undefined && l.value.unit == LengthUnit.Pixel ? l.value.value : float.NaN;

        IVisualElementScheduledItem IVisualElementScheduler.Execute(Action timerUpdateEvent)
        {
            var item = new ScheduledItem { Element = this, Action = timerUpdateEvent };
            s_scheduled.Add(item);
            return item;
        }

        internal static void RunScheduled(IPanel panel)
        {
            foreach (var item in s_scheduled.ToArray())
                if (item.Element.panel == panel)
                {
                    s_scheduled.Remove(item);
                    item.Action();
                }
        }
    }
    public static class UQueryExtensions
    {
        // Depth first over the whole hierarchy, the element itself included.
        public static T Q<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement
        {
            if (e is T match && (name == null || e.name == name) && (className == null || e.ClassListContains(className))) return match;
            foreach (var child in e._children)
                if (child.Q<T>(name, className) is { } found) return found;
            return null;
        }
    }
    public enum PickingMode { Position, Ignore }

    public class TextElement : VisualElement { public virtual string text { get; set; } = ""; }
    public class Label : TextElement
    {
        public Label() { }
        public Label(string text) { this.text = text; }
    }
    public class Button : TextElement
    {
        public Button() { }
        public Button(Action clickEvent) { clicked += clickEvent; }
        public event Action clicked;

        internal void Click()
        {
            clicked?.Invoke();
            SendEvent(ClickEvent.GetPooled());
        }
    }
    public class Image : VisualElement { public Texture image { get; set; } }
    public class ScrollView : VisualElement
    {
        private readonly VisualElement _content = new VisualElement();
        public ScrollView()
        {
            _children.Add(_content);
            _content._parent = this;
        }
        public override VisualElement contentContainer => _content;
    }
    public interface INotifyValueChanged<T> { T value { get; set; } void SetValueWithoutNotify(T newValue); }
    public abstract class BaseField<TValueType> : VisualElement, INotifyValueChanged<TValueType>
    {
        private TValueType _value;
        public string label { get; set; }
        public virtual TValueType value
        {
            get => _value;
            set
            {
                // The change event goes out whether or not the field is attached to a panel;
                // Unity's BaseField sends it only while attached and otherwise just stores the
                // value.
                if (EqualityComparer<TValueType>.Default.Equals(_value, value)) return;
                var previous = _value;
                SetValueWithoutNotify(value);
                SendEvent(ChangeEvent<TValueType>.GetPooled(previous, _value));
            }
        }
        public virtual void SetValueWithoutNotify(TValueType newValue) => _value = newValue;
    }
    public class Toggle : BaseField<bool> { }
    public class Slider : BaseField<float>
    {
        public float lowValue { get; set; }
        public float highValue { get; set; } = 10f;
        public override void SetValueWithoutNotify(float newValue) => base.SetValueWithoutNotify(Math.Min(Math.Max(newValue, lowValue), highValue));
    }
    public class TextField : BaseField<string>
    {
        public TextField() { SetValueWithoutNotify(""); }
    }
    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is not CallbackEventHandler handler) return false;
            handler.RegisterCallback(callback);
            return true;
        }
    }

    // ---------------- panel, focus, scheduler ----------------
    public interface IPanel { VisualElement visualTree { get; } FocusController focusController { get; } }
    public class FocusController { public Focusable focusedElement { get; internal set; } }
    public interface IVisualElementScheduler { IVisualElementScheduledItem Execute(Action timerUpdateEvent); }
    public interface IVisualElementScheduledItem { }
    /// <summary>
    /// Gives back the screen position unchanged; Unity flips y, since the screen origin is
    /// bottom-left and the panel's top-left, and applies the panel's scaling.
    /// </summary>
    public static class RuntimePanelUtils { public static Vector2 ScreenToPanel(IPanel panel, Vector2 screenPosition) => screenPosition; }

    // ---------------- documents ----------------
    public class VisualTreeAsset : ScriptableObject
    {
        private XElement _uxml;

        /// <summary>The host's part: an asset from UXML text, or from a .uxml file.</summary>
        public static VisualTreeAsset FromUxml(string uxml) => new VisualTreeAsset { _uxml = XElement.Parse(uxml) };
        public static VisualTreeAsset Load(string path)
        {
            var asset = new VisualTreeAsset { _uxml = XElement.Parse(File.ReadAllText(path)), name = Path.GetFileNameWithoutExtension(path) };
            // Of a style sheet, only the class rules that hide (display: none) are kept.
            foreach (var style in asset._uxml.Elements().Where(x => x.Name.LocalName == "Style"))
                foreach (Match m in Regex.Matches(File.ReadAllText(Path.Combine(Path.GetDirectoryName(path), (string)style.Attribute("src"))), @"\.([\w-]+)\s*\{[^}]*display\s*:\s*none"))
                    HiddenClasses.Add(m.Groups[1].Value);
            return asset;
        }

        /// <summary>
        /// A single set shared by every asset loaded so far, so a class hidden by one sheet is
        /// hidden in every document; in Unity a style sheet applies only to the tree it is attached
        /// to.
        /// </summary>
        internal static readonly HashSet<string> HiddenClasses = new();

        public void CloneTree(VisualElement target)
        {
            foreach (var x in _uxml.Elements())
                if (x.Name.LocalName != "Style") target.Add(Create(x));
        }

        private static VisualElement Create(XElement x)
        {
            VisualElement e = x.Name.LocalName switch
            {
                "Label" => new Label(), "Button" => new Button(), "Toggle" => new Toggle(), "Slider" => new Slider(),
                "TextField" => new TextField(), "ScrollView" => new ScrollView(), "Image" => new Image(), _ => new VisualElement(),
            };
            string Attr(string key) => (string)x.Attribute(key);
            float Number(string key, float fallback) => Attr(key) is { } s ? float.Parse(s, CultureInfo.InvariantCulture) : fallback;
            e.name = Attr("name");
            foreach (var c in (Attr("class") ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries)) e.AddToClassList(c);
            // From the style attribute, only display:none and pixel widths and heights are read;
            // Unity applies every inline property.
            if ((Attr("style") ?? "").Replace(" ", "").Contains("display:none")) e.style.display = DisplayStyle.None;
            float? Px(string key) => Regex.Match(Attr("style") ?? "", $@"(?<![\w-]){key}\s*:\s*([\d.]+)px") is { Success: true } m ? float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : null;
            if (Px("width") is { } width) e.style.width = width;
            if (Px("height") is { } height) e.style.height = height;
            switch (e)
            {
                case TextElement t when Attr("text") != null: t.text = Attr("text"); break;
                case Toggle t: t.label = Attr("label"); t.SetValueWithoutNotify(Attr("value") is { } v && bool.Parse(v)); break;
                case Slider s:
                    s.label = Attr("label");
                    s.lowValue = Number("low-value", 0f);
                    s.highValue = Number("high-value", 10f);
                    s.SetValueWithoutNotify(Number("value", 0f));
                    break;
                case TextField f: f.label = Attr("label"); f.SetValueWithoutNotify(Attr("value") ?? ""); break;
            }
            foreach (var child in x.Elements())
                if (child.Name.LocalName != "Style") e.Add(Create(child));
            return e;
        }
    }

    [DefaultExecutionOrder(-100)]
    public class UIDocument : MonoBehaviour
    {
        private sealed class Panel : IPanel
        {
            public UIDocument Document;
            public VisualElement visualTree { get; set; }
            public FocusController focusController { get; } = new FocusController();
        }

        [SerializeField] private VisualTreeAsset _visualTreeAsset;
        private Panel _panel;

        /// <summary>Setting it rebuilds an existing tree, as in Unity.</summary>
        public VisualTreeAsset visualTreeAsset
        {
            get => _visualTreeAsset;
            set
            {
                _visualTreeAsset = value;
                if (_panel?.Document != this) return;
                _panel.visualTree.Clear();
                value?.CloneTree(_panel.visualTree);
            }
        }

        // Built on first use (the owners read it in their Awake); a copy made by Instantiate builds its own.
        public VisualElement rootVisualElement
        {
            get
            {
                if (_panel?.Document != this)
                {
                    _panel = new Panel { Document = this, visualTree = new VisualElement() };
                    _visualTreeAsset?.CloneTree(_panel.visualTree);
                }
                return _panel.visualTree;
            }
        }

        private void OnEnable() => rootVisualElement._panel = _panel;
        /// <summary>
        /// Disabling only detaches the panel, so the tree keeps its values and callbacks; Unity's
        /// UIDocument builds the tree afresh from the asset when it is enabled again.
        /// </summary>
        private void OnDisable() => rootVisualElement._panel = null;
        private void Update() => VisualElement.RunScheduled(_panel);
    }

    // ---------------- styles ----------------
    public interface IStyle
    {
        StyleEnum<DisplayStyle> display { get; set; }
        StyleLength left { get; set; }
        StyleLength top { get; set; }
        StyleLength width { get; set; }
        StyleLength height { get; set; }
        StyleBackground backgroundImage { get; set; }
        StyleColor backgroundColor { get; set; }
        StyleColor color { get; set; }
        StyleColor borderTopColor { get; set; }
        StyleColor borderBottomColor { get; set; }
        StyleColor borderLeftColor { get; set; }
        StyleColor borderRightColor { get; set; }
        StyleLength borderTopLeftRadius { get; set; }
        StyleLength borderTopRightRadius { get; set; }
        StyleLength borderBottomLeftRadius { get; set; }
        StyleLength borderBottomRightRadius { get; set; }
        StyleEnum<FlexDirection> flexDirection { get; set; }
        StyleEnum<Justify> justifyContent { get; set; }
        StyleEnum<FontStyle> unityFontStyleAndWeight { get; set; }
        StyleTranslate translate { get; set; }
    }
    // An element's inline style: unset values read back as StyleKeyword.Null, as in Unity.
    internal sealed class InlineStyle : IStyle
    {
        public StyleEnum<DisplayStyle> display { get; set; } = new StyleEnum<DisplayStyle>(StyleKeyword.Null);
        /// <summary>
        /// Unlike display, width and height, these properties read back when unset as keyword
        /// Undefined with a zero value, not as StyleKeyword.Null as in Unity; StyleColor and the
        /// other types without a keyword hold only a zero value.
        /// </summary>
        public StyleLength left { get; set; }
        public StyleLength top { get; set; }
        public StyleLength width { get; set; } = new StyleLength(StyleKeyword.Null);
        public StyleLength height { get; set; } = new StyleLength(StyleKeyword.Null);
        public StyleBackground backgroundImage { get; set; }
        public StyleColor backgroundColor { get; set; }
        public StyleColor color { get; set; }
        public StyleColor borderTopColor { get; set; }
        public StyleColor borderBottomColor { get; set; }
        public StyleColor borderLeftColor { get; set; }
        public StyleColor borderRightColor { get; set; }
        public StyleLength borderTopLeftRadius { get; set; }
        public StyleLength borderTopRightRadius { get; set; }
        public StyleLength borderBottomLeftRadius { get; set; }
        public StyleLength borderBottomRightRadius { get; set; }
        public StyleEnum<FlexDirection> flexDirection { get; set; }
        public StyleEnum<Justify> justifyContent { get; set; }
        public StyleEnum<FontStyle> unityFontStyleAndWeight { get; set; }
        public StyleTranslate translate { get; set; }
    }
    public interface IResolvedStyle
    {
        DisplayStyle display { get; }
        float width { get; }
        float height { get; }
    }
    public enum DisplayStyle { Flex, None }
    public enum FlexDirection { Column, ColumnReverse, Row, RowReverse }
    public enum Justify { FlexStart, Center, FlexEnd, SpaceBetween, SpaceAround, SpaceEvenly }
    public enum StyleKeyword { Undefined, Null, Auto, None, Initial }
    public enum LengthUnit { Pixel, Percent }

    public struct StyleEnum<T> where T : struct, IConvertible
    {
        public StyleEnum(T v) : this() { value = v; }
        public StyleEnum(StyleKeyword keyword) : this() { this.keyword = keyword; }
        public T value { get; set; }
        public StyleKeyword keyword { get; set; }
        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
        public static bool operator ==(StyleEnum<T> lhs, StyleEnum<T> rhs) => lhs.keyword == rhs.keyword && EqualityComparer<T>.Default.Equals(lhs.value, rhs.value);
        public static bool operator !=(StyleEnum<T> lhs, StyleEnum<T> rhs) => !(lhs == rhs);
        public override bool Equals(object obj) => obj is StyleEnum<T> other && this == other;
        public override int GetHashCode() => HashCode.Combine(value, keyword);
    }
    public struct Length
    {
        public Length(float value, LengthUnit unit) { this.value = value; this.unit = unit; }
        public float value { get; set; }
        public LengthUnit unit { get; set; }
        public static implicit operator Length(float value) => new Length(value, LengthUnit.Pixel);
    }
    public struct StyleLength
    {
        public StyleLength(Length v) : this() { value = v; }
        public StyleLength(StyleKeyword keyword) : this() { this.keyword = keyword; }
        public Length value { get; set; }
        public StyleKeyword keyword { get; set; }
        public static implicit operator StyleLength(float v) => new StyleLength(v);
    }
    public struct StyleColor
    {
        public Color value { get; set; }
        public static implicit operator StyleColor(Color v) => new StyleColor { value = v };
    }
    public struct Background
    {
        public RenderTexture renderTexture { get; set; }
        public Sprite sprite { get; set; }
        public static Background FromRenderTexture(RenderTexture t) => new Background { renderTexture = t };
    }
    public struct StyleBackground
    {
        public StyleBackground(Sprite v) : this() { value = new Background { sprite = v }; }
        public StyleBackground(Background v) : this() { value = v; }
        public Background value { get; set; }
    }
    public struct Translate
    {
        public Translate(Length x, Length y) { this.x = x; this.y = y; }
        public Length x { get; set; }
        public Length y { get; set; }
    }
    public struct StyleTranslate
    {
        public Translate value { get; set; }
        public static implicit operator StyleTranslate(Translate v) => new StyleTranslate { value = v };
    }

    // ---------------- the host's part: what the example's commands call ----------------
    /// <summary>Finds shown elements in the enabled documents and acts on them as a user would.
    /// Elements are found by name, unnamed controls by their caption (own text or first label inside).</summary>
    public static class UIToolkitHost
    {
        public static VisualElement Find(string key)
        {
            var shown = Shown().ToList();
            return shown.FirstOrDefault(e => e.name == key)
                   ?? shown.FirstOrDefault(e => string.IsNullOrEmpty(e.name) && e.GetType() != typeof(VisualElement) && Caption(e) == key);
        }

        public static void Click(string key) => Get<Button>(key).Click();
        public static void Toggle(string key)
        {
            var toggle = Get<Toggle>(key);
            toggle.value = !toggle.value;
        }
        public static void Set(string key, string value)
        {
            switch (Get<VisualElement>(key))
            {
                case Slider s: s.value = float.Parse(value, CultureInfo.InvariantCulture); break;
                case Toggle t: t.value = bool.Parse(value); break;
                case TextField f: f.value = value; break;
                default: throw new InvalidOperationException($"'{key}' takes no value");
            }
        }
        public static void Type(string key, string text) => Get<TextField>(key).value += text;

        /// <summary>One line per shown element that has a name, a text or a value, indented under its listed ancestor.</summary>
        public static string Dump()
        {
            var sb = new StringBuilder();
            foreach (var doc in Documents())
            {
                sb.AppendLine($"== {doc.name} ==");
                Dump(doc.rootVisualElement, 0, sb);
            }
            return sb.ToString();
        }

        private static IEnumerable<UIDocument> Documents() => Object.FindObjectsByType<UIDocument>(FindObjectsSortMode.None).Where(d => d.isActiveAndEnabled);

        private static IEnumerable<VisualElement> Shown()
        {
            IEnumerable<VisualElement> Walk(VisualElement e) => e.resolvedStyle.display == DisplayStyle.None
                ? Enumerable.Empty<VisualElement>()
                : e._children.SelectMany(Walk).Prepend(e);
            return Documents().SelectMany(d => Walk(d.rootVisualElement));
        }

        private static T Get<T>(string key) where T : VisualElement
        {
            var e = Find(key) ?? throw new InvalidOperationException($"nothing shown is called '{key}'");
            if (e is not T found) throw new InvalidOperationException($"'{key}' is a {e.GetType().Name}, not a {typeof(T).Name}");
            if (!e.enabledInHierarchy) throw new InvalidOperationException($"'{key}' is disabled");
            return found;
        }

        private static string Caption(VisualElement e) => e is TextElement { text: { Length: > 0 } text } ? text : e.Q<Label>()?.text;

        private static void Dump(VisualElement e, int depth, StringBuilder sb)
        {
            if (e.resolvedStyle.display == DisplayStyle.None) return;
            var shown = e switch
            {
                Toggle t => $"[{t.label}] = {t.value}",
                Slider s => $"[{s.label}] = {s.value.ToString("0.##", CultureInfo.InvariantCulture)}",
                TextField f => $"[{f.label}] = \"{f.value}\"",
                Button => $"\"{Caption(e)}\"",
                TextElement { text: { Length: > 0 } text } => $"\"{text}\"",
                _ => null,
            };
            if (shown != null || !string.IsNullOrEmpty(e.name))
            {
                sb.Append(' ', depth++ * 2).Append(string.Join(" ", new[] { e.GetType().Name, e.name, shown }.Where(s => !string.IsNullOrEmpty(s))));
                if (!e.enabledInHierarchy) sb.Append(" (disabled)");
                if (e.panel?.focusController.focusedElement == e) sb.Append(" (focused)");
                sb.AppendLine();
            }
            foreach (var child in e._children) Dump(child, depth, sb);
        }
    }
}
