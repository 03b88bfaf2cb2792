namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Models
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using GalaSoft.MvvmLight.Messaging;
    using OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers;
    using OBLAVIK.Melletor.GasAnalyserManager.Client.ViewModels;
    using OBLAVIK.Melletor.GasAnalyserManager.Data;

    /// <summary>
    /// The readings jobs asked for by message: tagging, the export mappings and the import of older
    /// data; each is answered through the service.
    /// </summary>
    public partial class GasAnalyserManagerService
    {
        /// <summary>
        /// Registers for the messages of the reading tags, the export dialog and the import dialog.
        /// </summary>
        private void RegisterReadingJobs()
        {
            Messenger.Default.Register<ReadingSet>(this, MessengerTokens.StartTagReadings, async set => await this.StartTagReadingsAsync(set));
            Messenger.Default.Register<ReadingTagActivity>(this, MessengerTokens.SaveTagActivity, async a => await this.SaveTagActivityAsync(a));
            Messenger.Default.Register<string>(this, MessengerTokens.GetReadingsExportMappings, async i => await this.GetReadingsExportMappingsAsync());
            Messenger.Default.Register<ReadingsExportModel>(this, MessengerTokens.SaveReadingsExportMappingsToDB, async m => await this.SaveReadingsExportMappingAsync(m));
            Messenger.Default.Register<(List<TopLevelGroup>, Dictionary<string, Dictionary<string, SamplePointCollection>>)>(this, MessengerTokens.ImportDataStart, async d => await this.ImportSitesAsync(d.Item1, d.Item2));
            Messenger.Default.Register<(List<TopLevelGroup>, List<SamplePoint>)>(this, MessengerTokens.MergeDataStart, async d => await this.MergeSamplePointsAsync(d.Item2));
        }

        /// <summary>
        /// Opens the tags dialog on the readings found, with the tag types and the sites.
        /// </summary>
        public async Task StartTagReadingsAsync(ReadingSet set)
        {
            var tags = await this.GetReadingTagTypes().ConfigureAwait(true) ?? new ReadingTagTypeCollection();
            var sites = (await this.GetSitesAsync().ConfigureAwait(true) ?? new TopLevelGroupList()).Select(s => new TagTopLevelOption { Id = s.Id, Label = s.Name }).ToList();
            Messenger.Default.Send((set, tags, sites), MessengerTokens.OpenReadingTagsDialog);
        }

        /// <summary>
        /// Stores a tag activity; the dialog and the search hear the service's answer.
        /// </summary>
        public async Task SaveTagActivityAsync(ReadingTagActivity activity)
        {
            var result = await this.CreateTagActivityAsync(activity).ConfigureAwait(true);
            Messenger.Default.Send(result, MessengerTokens.SaveTagActivityComplete);
        }

        /// <summary>
        /// Gives the signed-in user's export mappings (and the shared ones) to the readings search.
        /// </summary>
        public async Task GetReadingsExportMappingsAsync()
        {
            var user = await this.GetCurrentUser().ConfigureAwait(true);
            var mappings = await this.GetExportMappingsAsync(user?.UserId ?? Guid.Empty).ConfigureAwait(true) ?? new ReadingsExportConfigCollection();
            Messenger.Default.Send(mappings, MessengerTokens.GetReadingsExportMappingsComplete);
        }

        /// <summary>
        /// Creates the mapping (taking the service's Id) when new (an Id of -1, or 0), else updates
        /// it; a refusal is shown as a database error.
        /// </summary>
        public async Task<RequestResult> SaveReadingsExportMappingAsync(ReadingsExportModel mapping)
        {
            var config = mapping.GetExportConfig();
            config.User = mapping.User ?? (await this.GetCurrentUser().ConfigureAwait(true))?.UserId;
            var isNew = config.Id <= 0;
            var result = isNew ? await this.CreateExportMappingAsync(config).ConfigureAwait(true) : await this.UpdateExportMappingAsync(config).ConfigureAwait(true);
            if (result.Value < 0)
            {
                Messenger.Default.Send(result.Message, MessengerTokens.DBErrorMessage);
            }
            else if (isNew)
            {
                mapping.Id = result.Value;
            }

            return result;
        }

        /// <summary>
        /// Stores imported sites with their groups and IDs: a site or group the service already has
        /// by name takes the imported ones; an ID already in its group is not stored but offered
        /// for merging (ResolveImportConflict). Each step is reported (ImportDataProgress).
        /// </summary>
        public async Task ImportSitesAsync(List<TopLevelGroup> sites, Dictionary<string, Dictionary<string, SamplePointCollection>> ids)
        {
            var existing = await this.GetSitesAsync().ConfigureAwait(true) ?? new TopLevelGroupList();
            var conflicts = new List<(string ElementName, string SampleName, SamplePoint Sample)>();
            foreach (var site in sites)
            {
                var stored = existing.FirstOrDefault(s => string.Equals(s.Name, site.Name, StringComparison.OrdinalIgnoreCase));
                int siteId = stored?.Id ?? 0;
                if (stored == null)
                {
                    var groups = site.Groups;
                    site.Groups = new SecondLevelGroupList();
                    siteId = (await this.CreateSiteAsync(site).ConfigureAwait(true)).Value;
                    site.Groups = groups;
                }

                Messenger.Default.Send(siteId > 0 ? site.Name : $"{site.Name} could not be stored", MessengerTokens.ImportDataProgress);
                if (siteId <= 0 || !ids.TryGetValue(site.Name, out var siteIds))
                {
                    continue;
                }

                foreach (var group in siteIds)
                {
                    var storedGroup = stored?.Groups?.FirstOrDefault(g => string.Equals(g.Name, group.Key, StringComparison.OrdinalIgnoreCase));
                    int groupId = storedGroup?.Id ?? (await this.CreateGroupAsync(new SecondLevelGroup { Name = group.Key, ParentId = siteId }).ConfigureAwait(true)).Value;
                    if (groupId <= 0)
                    {
                        Messenger.Default.Send($"{site.Name}/{group.Key} could not be stored", MessengerTokens.ImportDataProgress);
                        continue;
                    }

                    var present = storedGroup == null ? new SamplePointCollection() : await this.GetSamplePointsForGroupAsync(groupId).ConfigureAwait(true) ?? new SamplePointCollection();
                    foreach (var point in group.Value)
                    {
                        point.ParentTopLevelGroupId = siteId;
                        point.ParentSecondLevelGroupId = groupId;
                        var same = present.FirstOrDefault(p => string.Equals(p.Label, point.Label, StringComparison.OrdinalIgnoreCase));
                        if (same != null)
                        {
                            point.Id = same.Id;
                            conflicts.Add((site.Name, group.Key, point));
                            continue;
                        }

                        point.Id = 0;
                        var created = await this.CreateSamplePointAsync(point).ConfigureAwait(true);
                        Messenger.Default.Send(created.Value > 0 ? point.Label : $"{point.Label} could not be stored: {created.Message}", MessengerTokens.ImportDataProgress);
                    }
                }
            }

            if (conflicts.Any())
            {
                Messenger.Default.Send((new List<TopLevelGroup>(), conflicts), MessengerTokens.ResolveImportConflict);
                return;
            }

            Messenger.Default.Send("", MessengerTokens.ImportDataComplete);
        }

        /// <summary>
        /// The IDs the user chose to merge replace the ones of the same label in their group.
        /// </summary>
        public async Task MergeSamplePointsAsync(List<SamplePoint> points)
        {
            foreach (var point in points)
            {
                var result = await this.UpdateSamplePointAsync(point).ConfigureAwait(true);
                Messenger.Default.Send(result.Value >= 0 ? point.Label + " merged" : $"{point.Label} could not be merged: {result.Message}", MessengerTokens.ImportDataProgress);
            }

            Messenger.Default.Send("", MessengerTokens.ImportDataComplete);
        }
    }
}
