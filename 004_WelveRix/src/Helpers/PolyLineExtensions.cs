/*
 * Renumbers a region collection 1, 2, 3… in ascending Id order and writes the new number into
 * UserFriendlyId. Only regions that are not deleted and whose number changes are updated. All
 * renames are gathered into one activity-log entry, and the same collection is returned so calls
 * can be chained.
 */
using WelveRix.Models;
using MapLib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelveRix.Helpers
{
    public static class PolyLineExtensions
    {
        public static T SetRegionNamesBasedOnIndexOrder<T>(this T regions, AppModel appModel) where T : ICollection<PolyRegion>
        {
            // A null or empty collection is returned untouched and nothing is logged.
            if (regions == null || regions.Count() == 0)
            {
                return regions;
            }
            var orderedRegions = regions.OrderBy(r => r.Id).ToList(); // base it on Id, not index (listIndex)
            int regionCount = 1;

            var logActivities = new List<string>();
            foreach (var region in orderedRegions)
            {
                // The counter advances for deleted regions as well, so each one still uses up a
                // number: with Ids 1, 2 (deleted) and 3, the third region becomes 3, not 2.
                int newRegionUserFriendlyId = regionCount++;
                if (newRegionUserFriendlyId != region.UserFriendlyId && region.IsDeleted == false)
                {
                    // log region renamed
                    logActivities.Add($"{region.Name} {NGettext.Wpf.Translation._("is now called")} {NGettext.Wpf.Translation._("Region")} {newRegionUserFriendlyId}.");
                    region.UserFriendlyId = newRegionUserFriendlyId;
                }
            }

            // Renames are applied even when appModel is null; only the log entry is skipped.
            if (logActivities.Any() && appModel != null)
            {
                appModel.ProjectVariables.ActivityLog.Add(new LogActivity
                {
                    Title = NGettext.Wpf.Translation._("Region renamed"),
                    Outcome = string.Join(Environment.NewLine, logActivities.ToArray()),
                });
            }

            return regions;
        }
    }
}
