// Stand-in for REPOLib: a list of the enemies that mods register.
using System.Collections.Generic;

namespace REPOLib.Modules
{
    public static class Enemies
    {
        public static readonly List<EnemySetup> Registered = new List<EnemySetup>();

        public static void RegisterEnemy(EnemySetup enemySetup) => Registered.Add(enemySetup);
    }
}
