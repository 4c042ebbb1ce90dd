// Stand-in for Unity's uGUI, TextMeshPro and UI Toolkit: the members the game calls.
using System;
using System.Collections.Generic;

namespace UnityEngine.UI
{
    public abstract class UIBehaviour : MonoBehaviour { }
    public abstract class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; }
        public virtual bool raycastTarget { get; set; }
    }
    public abstract class MaskableGraphic : Graphic { }
    public class Image : MaskableGraphic { }
    public class Selectable : UIBehaviour { }
    public class Button : Selectable
    {
        public ButtonClickedEvent onClick { get; set; }
        public class ButtonClickedEvent : Events.UnityEvent { }
    }
}

namespace TMPro
{
    public abstract class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        public virtual string text { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public bool enableWordWrapping { get; set; }
        public float fontSize { get; set; }
        public float outlineWidth { get; set; }
        public UnityEngine.Color32 outlineColor { get; set; }
    }
    public class TextMeshProUGUI : TMP_Text { }
    public class TMP_InputField : UnityEngine.UI.Selectable { public string text { get; set; } }
    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, Center = 514, Bottom = 1026 }
}

namespace UnityEngine.UIElements
{
    public abstract class Focusable : CallbackEventHandler
    {
        public virtual void Focus() { }
    }
    public abstract class CallbackEventHandler
    {
        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase<TEventType>, new() { }
        public void UnregisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase<TEventType>, new() { }
    }
    public delegate void EventCallback<in TEventType>(TEventType evt);
    public enum TrickleDown { NoTrickleDown, TrickleDown }
    public abstract class EventBase { public void StopPropagation() { } }
    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new() { }
    public class NavigationMoveEvent : EventBase<NavigationMoveEvent> { }
    public class ChangeEvent<T> : EventBase<ChangeEvent<T>> { public T newValue => default; public T previousValue => default; }

    public class VisualElement : Focusable
    {
        public string name { get; set; }
        public PickingMode pickingMode { get; set; }
        public IStyle style => default;
        public IResolvedStyle resolvedStyle => default;
        public IPanel panel => default;
        public VisualElement parent => default;
        public IVisualElementScheduler schedule => default;
        public bool enabledInHierarchy => default;
        public Rect worldBound => default;
        public void Add(VisualElement child) { }
        public void Clear() { }
        public IEnumerable<VisualElement> Children() => default;
        public void SetEnabled(bool value) { }
        public void AddToClassList(string className) { }
        public void RemoveFromClassList(string className) { }
        public void EnableInClassList(string className, bool enable) { }
    }
    public static class UQueryExtensions
    {
        public static T Q<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement => default;
    }
    public enum PickingMode { Position, Ignore }

    public class TextElement : VisualElement { public virtual string text { get; set; } }
    public class Label : TextElement { public Label() { } public Label(string text) { } }
    public class Button : TextElement
    {
        public Button() { }
        public Button(Action clickEvent) { }
        public event Action clicked;
    }
    public class Image : VisualElement { public Texture image { get; set; } }
    public class ScrollView : VisualElement { }
    public interface INotifyValueChanged<T> { T value { get; set; } void SetValueWithoutNotify(T newValue); }
    public abstract class BaseField<TValueType> : VisualElement, INotifyValueChanged<TValueType>
    {
        public virtual TValueType value { get; set; }
        public virtual void SetValueWithoutNotify(TValueType newValue) { }
    }
    public class Toggle : BaseField<bool> { }
    public class Slider : BaseField<float> { }
    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback) => default;
    }

    public interface IPanel { VisualElement visualTree { get; } FocusController focusController { get; } }
    public class FocusController { public Focusable focusedElement => default; }
    public interface IVisualElementScheduler { IVisualElementScheduledItem Execute(Action timerUpdateEvent); }
    public interface IVisualElementScheduledItem { }
    public static class RuntimePanelUtils { public static Vector2 ScreenToPanel(IPanel panel, Vector2 screenPosition) => default; }

    public class UIDocument : MonoBehaviour { public VisualElement rootVisualElement => default; }

    // ---- styles ----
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
        public StyleEnum(T v) : this() { }
        public StyleEnum(StyleKeyword keyword) : this() { }
        public T value { get; set; }
        public static implicit operator StyleEnum<T>(T v) => default;
        public static bool operator ==(StyleEnum<T> lhs, StyleEnum<T> rhs) => default;
        public static bool operator !=(StyleEnum<T> lhs, StyleEnum<T> rhs) => default;
        public override bool Equals(object obj) => default;
        public override int GetHashCode() => default;
    }
    public struct Length
    {
        public Length(float value, LengthUnit unit) { }
        public static implicit operator Length(float value) => default;
    }
    public struct StyleLength
    {
        public StyleLength(Length v) { }
        public static implicit operator StyleLength(float v) => default;
    }
    public struct StyleColor { public static implicit operator StyleColor(Color v) => default; }
    public struct Background { public static Background FromRenderTexture(RenderTexture t) => default; }
    public struct StyleBackground
    {
        public StyleBackground(Sprite v) { }
        public StyleBackground(Background v) { }
    }
    public struct Translate { public Translate(Length x, Length y) { } }
    public struct StyleTranslate { public static implicit operator StyleTranslate(Translate v) => default; }
}
