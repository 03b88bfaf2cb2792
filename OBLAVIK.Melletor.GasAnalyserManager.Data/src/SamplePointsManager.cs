/*
 * Builds, from a set of sampling routes, a tree of cloned top-level groups holding only what the
 * routes visit. An empty Groups list on a cloned top-level group, or an empty SamplePoints on a
 * cloned second-level group, marks the whole group as covered. The first pass sets these markers
 * and trims the clones, and the second pass fills each marker from the original groups. Route
 * items must already carry resolved references, as SamplingRoute.ResolveReferences sets them,
 * because items whose TopLevelGroup is null are skipped.
 */
using System.Collections.Generic;

namespace OBLAVIK.Melletor.GasAnalyserManager.Data 
{
    public static class SamplePointsManager
    {
        /// <summary>
        /// Example: items (group 1, no second level), (group 2, 5, point 9), (group 2, 5, point 10)
        /// and (group 2, 6, no point) give group 1 with all its groups and points, and group 2 with
        /// second-level group 5 holding points 9 and 10 plus group 6 with all its points.
        /// </summary>
        public static TopLevelGroupList GenerateGroupListFromRoutes(IList<SamplingRoute> routes)
        {
            // Keeps the original resolved top-level groups, one per Id, for the fill-in pass,
            // while masterSampleGroupsList holds the trimmed clones that are returned.
            TopLevelGroupList masterGroupsList = new TopLevelGroupList();
            TopLevelGroupList masterSampleGroupsList = new TopLevelGroupList();

            foreach (var route in routes)
            {
                foreach (var ri in route.List)
                {
                    TopLevelGroup currentTLG = null;
                    bool isNewTLG = false;

                    // A top-level group is cloned the first time its Id appears and later items
                    // reuse that clone, so each Id appears once in the result.
                    if (!masterSampleGroupsList.Exists(p => { return p.Id == ri.TopLevelGroupId; }))
                    {
                        if (ri.TopLevelGroup == null) continue;

                        if (!masterGroupsList.Exists(e => e != null && e.Id == ri.TopLevelGroup.Id))
                        {
                            masterGroupsList.Add(ri.TopLevelGroup);
                        }

                        // Clone(false) copies the child groups, but they are replaced at once by
                        // an empty list, so the clone holds only what route items add.
                        TopLevelGroup clonedTLG = ri.TopLevelGroup.Clone(false);
                        clonedTLG.Groups = new SecondLevelGroupList();
                        masterSampleGroupsList.Add(clonedTLG);

                        currentTLG = clonedTLG;
                        isNewTLG = true;
                    }
                    else
                    {
                        currentTLG = masterSampleGroupsList.Find(g => { return g.Id == ri.TopLevelGroupId; });
                    }

                    if (ri.SecondLevelGroupId != null)
                    {
                        SecondLevelGroup currentSLG = null;
                        bool isNewSLG = false;
                        if (!currentTLG.Groups.Exists(g => g.Id == ri.SecondLevelGroupId))
                        {
                            // An existing clone with no groups was already widened to the whole
                            // group by an item without a SecondLevelGroupId, so later second-level
                            // items are ignored and currentSLG stays null; the whole-group marker
                            // holds whatever the item order.
                            if (isNewTLG || (!isNewTLG && currentTLG.Groups != null && currentTLG.Groups.Count > 0))
                            {
                                if (ri.SecondLevelGroup == null) continue;

                                SecondLevelGroup clonedSLG = ri.SecondLevelGroup.Clone(false);
                                clonedSLG.SamplePoints = new SamplePointCollection();
                                currentTLG.Groups.Add(clonedSLG);

                                currentSLG = clonedSLG;
                                isNewSLG = true;
                            }

                        }
                        else
                        {
                            currentSLG = currentTLG.Groups.Find(g => g.Id == ri.SecondLevelGroupId);
                        }

                        if (currentSLG != null)
                        {
                            // Same rule one level down: a point is added only to a new
                            // second-level clone or to one that already lists points, since an
                            // empty list means every point.
                            if (ri.SamplePointId != null && ri.SamplePoint != null && (isNewSLG || currentSLG.SamplePoints.Count > 0))
                            {
                                if (!currentSLG.SamplePoints.Exists(g => g.Id == ri.SamplePointId))
                                {
                                    SamplePoint clonedSamplePoint = ri.SamplePoint.Clone();

                                    currentSLG.SamplePoints.Add(clonedSamplePoint);
                                }
                                else
                                {
                                    SamplePoint alreadyInList = currentSLG.SamplePoints.Find(g => g.Id == ri.SamplePointId);
                                }
                            }
                            else
                            {
                                // A step naming no point, or one whose point is unresolved,
                                // empties the list to mark the whole second-level group, and any
                                // later item for that group lands here again, so it stays empty.
                                currentSLG.SamplePoints.Clear();
                            }
                        }
                    }
                    else
                    {
                        // A step with no SecondLevelGroupId marks the whole top-level group by
                        // emptying its clone's groups.
                        currentTLG.RemoveAllGroups();
                    }
                }
            }

            //Add missing bits
            foreach (TopLevelGroup tlg in masterSampleGroupsList)
            {
                // Never null: every clone's Id was put in masterGroupsList when the clone was
                // made.
                TopLevelGroup fullTLGInformation = masterGroupsList.Find(g => g.Id == tlg.Id);

                if (tlg.Groups == null || tlg.Groups.Count == 0)
                {
                    tlg.Groups = new SecondLevelGroupList();
                    // Fills a whole-group marker with the original's SecondLevelGroup objects
                    // themselves, not clones, so the loop below may set SamplePoints on those
                    // originals.
                    tlg.Groups.AddRange(fullTLGInformation.Groups);
                }

                foreach (SecondLevelGroup slg in tlg.Groups)
                {
                    if (slg.SamplePoints == null)
                    {
                        slg.SamplePoints = new SamplePointCollection();
                    }

                    if (slg.SamplePoints.Count == 0)
                    {
                        // Example: a clone of second-level group 6 left empty by a step without a
                        // point receives every point of the original group 6 here.
                        SecondLevelGroup sampleIncludedSLG = fullTLGInformation.Groups.Find(s => s.Id == slg.Id);
                        if (sampleIncludedSLG.SamplePoints != null)
                        {
                            slg.SamplePoints.AddRange(sampleIncludedSLG.SamplePoints);
                        }
                    }
                }
            }

            return masterSampleGroupsList;
        }
    }
}
