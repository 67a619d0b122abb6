// SHOT button: the round skin booted with the game labels the button in the current language.
using Lean.Localization;
using TalvaTo;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class ShotButtonTests : EngineTest
{
    public override void Dispose()
    {
        ShotButtonRound.Enabled = true;
        base.Dispose();
    }

    static Text Label(Transform shot, string name)
    {
        foreach (var t in shot.GetComponentsInChildren<Text>(true)) if (t.name == name) return t;
        return null;
    }

    [Fact]
    public void ShotButtonIsRestyledAndRelabelledWhenTheLanguageChanges()
    {
        LeanLocalization.CurrentLanguage = "Korean";
        Engine.Boot(typeof(ShotButtonRound).Assembly);
        var ui = new GameObject("UIManager", typeof(RectTransform));
        Transform drag = ui.transform;
        foreach (var n in new[] { "Game", "FieldUI", "DragBoard" })
        {
            var g = new GameObject(n, typeof(RectTransform));
            g.transform.SetParent(drag, false);
            drag = g.transform;
        }
        var shot = new GameObject("NextHit button", typeof(RectTransform));
        shot.transform.SetParent(drag, false);
        ((RectTransform)shot.transform).sizeDelta = new Vector2(546f, 546f);
        var img = shot.AddComponent<Image>();
        img.color = Color.white;
        var btn = shot.AddComponent<Button>();
        btn.targetGraphic = img;

        Engine.Run(3);
        Text label = Label(shot.transform, "Shot");
        Assert.NotNull(label);
        Assert.Equal("샷", label.text);
        Assert.Equal(0f, img.color.a);                    // the square sprite is hidden behind the round face
        Assert.NotSame(img, btn.targetGraphic);

        LeanLocalization.CurrentLanguage = "Japanese";
        Engine.Run(70);                                   // the language is checked once a second
        Assert.Equal("ショット", label.text);
        LeanLocalization.CurrentLanguage = "French";
        Engine.Run(70);
        Assert.Equal("SHOT", label.text);                 // any other language: English

        ShotButtonRound.Enabled = false;                  // switched off: the original look comes back
        Engine.Run(2);
        Assert.Equal(Color.white, img.color);
        Assert.Same(img, btn.targetGraphic);
    }
}
