/*
 * Copies a fixed list of public SelectableLevel fields from one level to another by reflection,
 * giving the target the source's scrap, risk and enemy-spawn settings.
 */
using System.Reflection;
using UnityEngine;

namespace ZenreVel;

public static class VenusBalance
{
    public static readonly string[] Fields = { "spawnableScrap","minScrap","maxScrap","minTotalScrapValue","maxTotalScrapValue","riskLevel","maxEnemyPowerCount","maxOutsideEnemyPowerCount","maxDaytimeEnemyPowerCount","maxInsideDiversityPowerCount","maxOutsideDiversityPowerCount","Enemies","OutsideEnemies","DaytimeEnemies","specialEnemyRarity","enemySpawnChanceThroughoutDay","outsideEnemySpawnChanceThroughDay","daytimeEnemySpawnChanceThroughDay","spawnProbabilityRange","daytimeEnemiesProbabilityRange" };
    public static void Copy(SelectableLevel source, SelectableLevel target)
    {
        foreach (var name in Fields)
        {
            // A missing field throws before anything is set for it, but fields earlier in the list
            // are already copied.
            var field = typeof(SelectableLevel).GetField(name) ?? throw new System.MissingFieldException(name);
            field.SetValue(target, field.GetValue(source));
        }
    }
}
