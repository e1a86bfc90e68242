/* The select screen (issue 11): the character's companion shown beside the character on the main menu (loaded from
 * the game's assets, placed, sized and turned; cleared on another character or on leaving; not shown when the assets
 * were indexed before the plugin loaded), and each world's row telling the character's pets at home there. */
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

namespace BondedCompanion.Tests;

/// <summary>
/// Checks the main-menu side of the plugin. After playing with a companion and logging out, the
/// character select screen should show a static model of that companion beside its character. Each
/// world row should list the character's pets whose home is that world. The model is read by
/// reflection from the static _pet field of BondedCompanion.MainMenu.MenuPreview in the loaded
/// plugin's assembly, so renaming that type or field breaks these tests. Row tests get their pets
/// either by playing (a bed, a release, a second world) or by writing a roster JSON into the
/// profile's custom data before the menu opens.
/// </summary>
public class SelectScreenTests
{
    /// <summary>
    /// Matched as a substring of log lines to tell whether the plugin found the assets already
    /// indexed.
    /// </summary>
    const string Warning = "The game's assets were indexed before this mod loaded";

    /// <summary>The companion model the loaded plugin shows on the select screen (it stands apart from the menu's tree).</summary>
    static GameObject MenuPet() => (GameObject)Chainloader.PluginInfos[Play.Guid].Instance.GetType().Assembly
        .GetType("BondedCompanion.MainMenu.MenuPreview").GetField("_pet", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

    /// <summary>
    /// Each world row's name is a TMP text on its "name" child.
    /// </summary>
    static string RowText(GameObject row) => row.transform.Find("name").GetComponent<TMPro.TMP_Text>().text;

    [Fact]
    public void CompanionStandsBesideItsCharacterUntilAnotherIsChosenOrTheMenuIsLeft()
    {
        Play.World();
        Play.Companion("Wolf");
        GameHost.Logout();
        GameHost.StartWorld("World", "Other");
        GameHost.Logout();

        FejdStartup menu = FejdStartup.instance;
        Assert.Equal("Player", menu.GetSelectedProfile().GetName());
        GameObject pet = MenuPet();
        Assert.True(pet != null && pet.activeInHierarchy);
        Assert.Equal("Wolf(Clone)", pet.transform.GetChild(0).name);
        // The model carries no scripts or colliders, only what is needed to be seen.
        Assert.Empty(pet.GetComponentsInChildren<MonoBehaviour>(true));
        Assert.Empty(pet.GetComponentsInChildren<Collider>(true));
        Assert.DoesNotContain(Play.Log, line => line.Contains(Warning));

        menu.OnCharacterRight();
        GameHost.Run(0.1f);
        // The == null checks use Unity's destroyed-object equality, so both the old reference and
        // the field must point at a destroyed or missing model.
        Assert.True(pet == null && MenuPet() == null);
        menu.OnCharacterLeft();
        // Going back to the first character builds the model again.
        Assert.True(MenuPet() != null);
        GameHost.StartWorld();
        // Entering a world clears it.
        Assert.True(MenuPet() == null);
    }

    [Theory]
    [InlineData("Wolf", 1f, 0.2f)]
    [InlineData("Lox", 2.2f / 3.2f * 1.4f, 0.4f)]
    public void PreviewIsSizedOnTheGroundInViewAndTurnedFromTheCamera(string species, float scale, float lift)
    {
        Play.World();
        Play.Companion(species);
        GameHost.Logout();

        Transform pet = MenuPet().transform;
        FejdStartup menu = FejdStartup.instance;
        // The Lox is expected at 2.2 / 3.2 × 1.4 ≈ 0.963 scale and the Wolf at 1, each checked to
        // three decimals.
        Assert.Equal(scale, pet.localScale.x, 3);
        Assert.Equal(lift, pet.position.y, 3);
        // Right of the character in the picture, at the character's depth.
        Camera camera = menu.m_mainCamera.GetComponent<Camera>();
        Vector3 seen = camera.WorldToScreenPoint(pet.position), character = camera.WorldToScreenPoint(menu.m_characterPreviewPoint.position);
        // On screen, the model is to the right of the character and at the character's depth
        // within 0.2.
        Assert.InRange(seen.x, character.x + 1f, Screen.width);
        Assert.InRange(seen.z, character.z - 0.2f, character.z + 0.2f);
        Vector3 toCamera = menu.m_cameraMarkerCharacter.position - pet.position;
        // Flattening the camera direction makes the 35° turn a yaw only.
        toCamera.y = 0f;
        Assert.Equal(35f, Vector3.Angle(pet.forward, toCamera), 1);
    }

    [Fact]
    public void AssetsIndexedBeforeThePluginLoadedShowNoCompanion()
    {
        // Booting with no plugin and loading it only afterwards makes the plugin log the warning
        // and build no preview.
        GameHost.Boot(null, new string[0]);
        Chainloader.LoadPlugins(Play.PluginPath);
        Assert.Contains(Play.Log, line => line.Contains(Warning));
        GameHost.StartWorld();
        Play.Companion("Wolf");
        GameHost.Logout();
        Assert.True(MenuPet() == null);
    }

    [Fact]
    public void WorldRowCountsThePetsSentHomeThere()
    {
        Player player = Play.World();
        Play.Companion("Boar");
        // Using the bed and then releasing leaves the boar counted at the first world, even after
        // another world is played.
        GameHost.Spawn("bondedcompanion_bed_boar")[0].GetComponent<Interactable>().Interact(player, false, false);
        Play.Say("companion release");
        GameHost.StartWorld("Elsewhere");
        GameHost.Logout();

        FejdStartup menu = FejdStartup.instance;
        GameObject home = menu.m_worldListElements.Single(r => RowText(r).StartsWith("World"));
        // A row with pets gets a coloured count and a tooltip naming them.
        Assert.Equal("World <color=#f29aa8>(" + Play.Text("$bondedcompanion_menu_pet", "1") + ")</color>", RowText(home));
        Assert.Equal("Boar", home.GetComponent<UITooltip>().m_text);
        GameObject elsewhere = menu.m_worldListElements.Single(r => RowText(r).StartsWith("Elsewhere"));
        Assert.Equal("Elsewhere", RowText(elsewhere));
        // A row without pets keeps its plain name and gets no tooltip.
        Assert.Null(elsewhere.GetComponent<UITooltip>());
    }

    [Fact]
    public void EachWorldCountsItsOwnPetsNamedOrByKind()
    {
        Play.Boot();
        long home = World.GetCreateWorld("Home").m_uid, away = World.GetCreateWorld("Away").m_uid;
        PlayerProfile profile = PlayerProfile.GetOrCreate("Viking");
        // Two pets are homed in Home, one of them unnamed, and one in Away.
        profile.m_customData["bondedcompanion_roster"] = "[{\"Id\":\"a\",\"Name\":\"Snout\",\"Prefab\":\"Boar\",\"HomeWorld\":" + home + "}," +
            "{\"Id\":\"b\",\"Name\":\"\",\"Prefab\":\"Wolf\",\"HomeWorld\":" + home + "},{\"Id\":\"c\",\"Name\":\"Fang\",\"Prefab\":\"Wolf\",\"HomeWorld\":" + away + "}]";
        profile.Save();
        FejdStartup menu = GameScreens.OpenMainMenu();

        // Rows are indexed by position, with Home at 0 and Away at 1.
        UITooltip homeTip = menu.m_worldListElements[0].GetComponent<UITooltip>(), awayTip = menu.m_worldListElements[1].GetComponent<UITooltip>();
        Assert.EndsWith("(" + Play.Text("$bondedcompanion_menu_pets", "2") + ")</color>", RowText(menu.m_worldListElements[0]));
        // The unnamed pet is listed by its prefab name, "Wolf".
        Assert.Equal((Play.Text("$bondedcompanion_menu_home_topic"), "Snout, Wolf"), (homeTip.m_topic, homeTip.m_text));
        Assert.Equal("Fang", awayTip.m_text);
        // The tooltip reuses the menu's own tooltip prefab.
        Assert.Same(menu.m_tooltipPrefab, homeTip.m_tooltipPrefab);
    }
}
