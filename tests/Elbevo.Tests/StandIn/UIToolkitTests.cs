using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Host;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using Xunit;

namespace Elbevo.Tests.StandIn
{
    public class UIToolkitTests
    {
        private const string Uxml = @"<ui:UXML xmlns:ui=""UnityEngine.UIElements"">
  <ui:VisualElement name=""mainMenu"" class=""menu"">
    <ui:Button name=""playButton"" text=""Play"" />
    <ui:Slider name=""musicSlider"" label=""Music"" low-value=""0"" high-value=""1"" value=""0.8"" />
    <ui:Toggle name=""vsyncToggle"" label=""VSync"" value=""true"" />
  </ui:VisualElement>
  <ui:VisualElement name=""settingsPanel"" style=""display: none;"">
    <ui:Button name=""closeSettingsButton"" text=""Close"" />
  </ui:VisualElement>
</ui:UXML>";

        private static VisualElement LoadMenu()
        {
            Engine.Reset();
            Engine.SceneBuilders["UiTest"] = () =>
                new GameObject("Menu").AddComponent<UIDocument>().visualTreeAsset = VisualTreeAsset.FromUxml(Uxml);
            Engine.LoadScene("UiTest", LoadSceneMode.Single);
            return Object.FindFirstObjectByType<UIDocument>().rootVisualElement;
        }

        [Fact]
        public void HostCommandsReachTheLoadedElementsCallbacks()
        {
            var root = LoadMenu();
            var clicks = 0;
            root.Q<Button>("playButton").clicked += () => clicks++;
            var changes = new List<(float, float)>();
            var slider = root.Q<Slider>("musicSlider");
            slider.RegisterValueChangedCallback(e => changes.Add((e.previousValue, e.newValue)));
            var vsync = root.Q<Toggle>("vsyncToggle");
            vsync.RegisterValueChangedCallback(e => changes.Add((e.previousValue ? 1 : 0, e.newValue ? 1 : 0)));

            UIToolkitHost.Click("playButton");
            UIToolkitHost.Set("musicSlider", "0.25");
            slider.SetValueWithoutNotify(0.5f);
            UIToolkitHost.Toggle("vsyncToggle");

            Assert.Equal(1, clicks);
            Assert.Equal(new[] { (0.8f, 0.25f), (1f, 0f) }, changes);
            Assert.Contains("Slider musicSlider [Music] = 0.5", UIToolkitHost.Dump());
        }

        [Fact]
        public void InlineDisplayDecidesWhatIsShownAndReadsBack()
        {
            var root = LoadMenu();
            var settings = root.Q<VisualElement>("settingsPanel");
            var menu = root.Q<VisualElement>(className: "menu");

            Assert.False(menu.style.display == DisplayStyle.Flex); // unset reads back as StyleKeyword.Null
            Assert.Null(UIToolkitHost.Find("closeSettingsButton"));
            settings.style.display = DisplayStyle.Flex;
            menu.SetEnabled(false);

            Assert.True(settings.style.display == DisplayStyle.Flex);
            Assert.NotNull(UIToolkitHost.Find("closeSettingsButton"));
            Assert.Throws<System.InvalidOperationException>(() => UIToolkitHost.Click("playButton"));
            Assert.Contains("Button playButton \"Play\" (disabled)", UIToolkitHost.Dump());
        }
    }
}
