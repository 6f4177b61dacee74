// Stand-in for the game (a plain host stand-in, not the game): the classes that src/ patches and
// reads, with only the members it calls and fields the host sets to play the game's events.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public class Run : MonoBehaviour
    {
        public static Run instance;
    }

    public class GameOverController : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Awake()
        {
        }
    }

    public static class LocalUserManager
    {
        private static LocalUser firstLocalUser;

        public static LocalUser GetFirstLocalUser() => firstLocalUser;

        // The host's way to sign the first local user in.
        public static void SetFirstLocalUser(LocalUser user) => firstLocalUser = user;
    }

    public class LocalUser
    {
        public CharacterMaster cachedMaster;
        public UserProfile userProfile;
    }

    public class UserProfile
    {
        public string name;
    }

    public class CharacterMaster
    {
        public GameObject bodyPrefab;
        // The body in play, if any; the host sets it.
        public CharacterBody body;

        public CharacterBody GetBody() => body;
    }

    public class CharacterBody
    {
        public HealthComponent healthComponent;
    }

    public class HealthComponent
    {
        public bool alive;
    }

    public class SurvivorDef
    {
        public string displayNameToken;
    }
}

namespace RoR2.UI
{
    public class SettingsPanelController : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnEnable()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnDisable()
        {
        }
    }

    public class CharacterSelectController : MonoBehaviour
    {
        private SurvivorDef currentSurvivorDef;

        // The host's way to pick a survivor on the select screen, which then rebuilds.
        public void SelectSurvivor(SurvivorDef survivorDef)
        {
            currentSurvivorDef = survivorDef;
            RebuildLocal(true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RebuildLocal(bool deselectButtons)
        {
        }
    }
}

namespace RoR2.UI.MainMenu
{
    public class MainMenuController : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Awake()
        {
        }
    }
}
