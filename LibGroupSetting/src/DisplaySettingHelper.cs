/*
 * Builds, checks, merges and copies the display layout (groups of waves with scales, colours and
 * trip lines) that a monitor view keeps for a data file, and reads or writes it as a ".pts" file
 * next to that data file. The Construct overloads lay a provider's tags out in order,
 * tagNumPerGroup waves per group. The Check, Reset and Extract methods then match each wave to a
 * provider tag by logical channel number or tag ID and disable waves and groups with no match.
 * AddNewTagToDisplaySetting and ReconstructDisplaySetting append newly appeared tags after the
 * last occupied slot. The Clone overloads make deep copies, so merged or extracted settings share
 * no groups, waves, axes or colours with their source.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelviRix.Data.Core;

namespace MelviRix.Monitor
{
    /// <summary>
    /// Stateless helper: every member is static and works only on the settings and providers passed
    /// in.
    /// </summary>
    public class DisplaySettingHelper
    {
        /// <summary>
        /// Looks for the settings file in dataFolder and returns false without touching
        /// displaySetting when it does not exist; otherwise returns whatever Load reports.
        /// </summary>
        public static bool LoadDisplaySetting(DisplaySetting displaySetting, string dataFolder, string dataFileName)
        {
            bool bret = false;

            // Drops exactly the last three characters and appends "pts", so "run01.dat" becomes
            // "run01.pts"; a name shorter than three characters makes Substring throw
            // ArgumentOutOfRangeException.
            string settingFileName = dataFileName.Substring(0, dataFileName.Length - 3) + "pts";

            // The folder and name are joined with a literal backslash rather than Path.Combine, so
            // a folder ending in a backslash gives a doubled separator.
            string filePath = dataFolder + @"\" + settingFileName;

            if (File.Exists(filePath))
            {
                bret = displaySetting.Load(filePath);
            }

            return bret;
        }
        public static bool LoadDisplaySetting(DisplaySetting displaySetting, string dataFilePath)
        {
            bool bRet = false;

            // Same three-character rule applied to the full path: "C:\\log\\a.dat" becomes
            // "C:\\log\\a.pts".
            string filePath = dataFilePath.Substring(0, dataFilePath.Length - 3) + "pts";

            if (File.Exists(filePath))
            {
                bRet = displaySetting.Load(filePath);
            }

            return bRet;

        }
        /// <summary>
        /// Creates dataFolder first if needed, so Save is never handed a path whose folder is
        /// absent; the file name follows the same three-character rule as LoadDisplaySetting.
        /// </summary>
        public static bool SaveDisplaySetting(DisplaySetting displaySetting, string dataFolder, string dataFileName)
        {
            if (!Directory.Exists(dataFolder))
            {
                Directory.CreateDirectory(dataFolder);
            }

            string settingFileName = dataFileName.Substring(0, dataFileName.Length - 3) + "pts";

            string filePath = dataFolder + @"\" + settingFileName;

            return displaySetting.Save(filePath);
        }
        /// <summary>
        /// An empty path returns false and nothing is written.
        /// </summary>
        public static bool SaveDisplaySetting(DisplaySetting displaySetting, string dataFilePath)
        {
            bool bRet = false;

            if (dataFilePath.Length > 0)
            {
                // This replaces the whole extension, unlike the Substring rule in the Load
                // overloads; both give the same name only for three-letter extensions ("a.data"
                // gives "a.pts" here but "a.dpts" there).
                bRet = displaySetting.Save(Path.Combine(Path.GetDirectoryName(dataFilePath), Path.GetFileNameWithoutExtension(dataFilePath) + ".pts"));
            }

            return bRet;

        }
        /// <summary>
        /// Resets the setting and fills it with one wave per provider tag, up to maxTagNum, in tag
        /// order; tagNumPerGroup must be positive and no larger than each group's wave count, or
        /// the index math divides by zero or overruns group.waves.
        /// </summary>
        public static void ConstructDisplaySetting(DisplaySetting setting, IDataProvider provider, int maxTagNum = 2000, int tagNumPerGroup = 50, LabelMode labelMode = LabelMode.GROUP_AND_CHANNEL, bool relativeTime = false, bool useTrip = true)
        {
            setting.Initialize();
            setting.labelMode = labelMode;
            setting.timeMode = relativeTime ? TimeMode.RELATIVE_TIME : TimeMode.LOGGED_TIME;

            int tagnum = provider.TagNum;

            // Stops at whichever comes first: the provider's tag count or maxTagNum.
            for (int i = 0; i < tagnum && i < maxTagNum; ++i)
            {
                // Splits the running tag index into group and slot: with 50 per group, tag 123
                // lands in group 2, wave 23.
                int gIndex = i / tagNumPerGroup;
                int wIndex = i - (i / tagNumPerGroup) * tagNumPerGroup;

                // Tags beyond the last group are dropped, so at most groups.Length ×
                // tagNumPerGroup tags are placed.
                if (gIndex >= setting.groups.Length)
                {
                    break;
                }

                GroupSetting group = setting.groups[gIndex];
                // Group fields are rewritten for every tag in the group, so the last tag placed in
                // it leaves them in the same state as the first.
                group.use = true;
                group.groupName = MakeGroupNameString(gIndex);
                group.zoneMode = ZoneMode.INNER;
                group.dataPerLine = 1;
                group.cursorA = -1;
                group.cursorB = -1;
                group.viewStartDataNo = 0;

                ChannelInfo info = provider.Tags[i].channelInfo;
                WaveSetting wave = group.waves[wIndex];
                wave.logicalChNo = info.no;
                wave.use = true;
                wave.scaleMin = info.min; // store the original min and max
                wave.scaleMax = info.max;
                wave.zoneMin = 0;
                wave.zoneMax = 100;
                wave.format = DigitFormat.VALUE;
                wave.meterType = MeterType.MONITOR;
                // Colour is chosen by slot, so wave 0 of every group has the same colour.
                wave.color = GroupSetting.GetColor(wIndex);

                wave.yAxis.no = (short)wIndex;
                wave.yAxis.type = AxisType.PLUS;
                wave.yAxis.titleMode = TitleMode.YA_1;
                wave.yAxis.title = "";
                wave.yAxis.tripUse[0] = useTrip;
                wave.yAxis.tripValue[0] = info.max;
                wave.yAxis.tripColor[0] = GroupSetting.GetColor(0);
                wave.yAxis.tripUse[1] = useTrip;
                wave.yAxis.tripValue[1] = info.min;
                wave.yAxis.tripColor[1] = GroupSetting.GetColor(1);
                wave.yAxis.tripUse[2] = false;
                wave.yAxis.tripValue[2] = info.max;
                wave.yAxis.tripColor[2] = GroupSetting.GetColor(2);
                wave.yAxis.tripUse[3] = false;
                wave.yAxis.tripValue[3] = info.min;
                wave.yAxis.tripColor[3] = GroupSetting.GetColor(3);
                wave.yAxis.frontChNo = -1;
                wave.yAxis.gridUse = false;
                wave.yAxis.gridValue = 1;
                wave.monitorGroupNo = 1;
                wave.tagID = string.Empty;
            }
        }
        public static void ConstructDisplaySetting(DisplaySetting setting, List<TagInfo> tags, int maxTagNum = 2000, int tagNumPerGroup = 50, LabelMode labelMode = LabelMode.GROUP_AND_CHANNEL, bool relativeTime = false)
        {
            setting.Initialize();
            setting.labelMode = labelMode;
            setting.timeMode = relativeTime ? TimeMode.RELATIVE_TIME : TimeMode.LOGGED_TIME;

            int tagnum = tags.Count;

            for (int i = 0; i < tagnum && i < maxTagNum; ++i)
            {
                int gIndex = i / tagNumPerGroup;
                int wIndex = i - (i / tagNumPerGroup) * tagNumPerGroup;

                if (gIndex >= setting.groups.Length)
                {
                    break;
                }

                GroupSetting group = setting.groups[gIndex];
                group.use = true;
                group.groupName = MakeGroupNameString(gIndex);
                group.zoneMode = ZoneMode.INNER;
                group.dataPerLine = 1;
                group.cursorA = -1;
                group.cursorB = -1;
                group.viewStartDataNo = 0;

                ChannelInfo info = tags[i].channelInfo;
                WaveSetting wave = group.waves[wIndex];
                wave.logicalChNo = info.no;
                wave.use = true;
                wave.scaleMin = info.min; // store the original min and max
                wave.scaleMax = info.max;
                wave.zoneMin = 0;
                wave.zoneMax = 100;
                wave.format = DigitFormat.VALUE;
                wave.meterType = MeterType.MONITOR;
                wave.color = GroupSetting.GetColor(wIndex);

                wave.yAxis.no = (short)wIndex;
                wave.yAxis.type = AxisType.PLUS;
                wave.yAxis.titleMode = TitleMode.YA_1;
                wave.yAxis.title = "";
                wave.yAxis.tripUse[0] = true;
                wave.yAxis.tripValue[0] = info.max;
                wave.yAxis.tripColor[0] = GroupSetting.GetColor(0);
                wave.yAxis.tripUse[1] = true;
                wave.yAxis.tripValue[1] = info.min;
                wave.yAxis.tripColor[1] = GroupSetting.GetColor(1);
                wave.yAxis.tripUse[2] = false;
                wave.yAxis.tripValue[2] = info.max;
                wave.yAxis.tripColor[2] = GroupSetting.GetColor(2);
                wave.yAxis.tripUse[3] = false;
                wave.yAxis.tripValue[3] = info.min;
                wave.yAxis.tripColor[3] = GroupSetting.GetColor(3);
                wave.yAxis.frontChNo = -1;
                wave.yAxis.gridUse = false;
                wave.yAxis.gridValue = 1;
                wave.monitorGroupNo = 1;
                wave.tagID = string.Empty;
            }
        }
        /// <summary>
        /// Prunes a setting against one provider: waves whose channel or tag is not found are
        /// cleared and disabled, and each group's use flag is recomputed.
        /// </summary>
        public static void CheckDisplaySetting(IDataProvider provider, DisplaySetting setting)
        {
            //
            // check existence channel and group of display setting
            //  
            Dictionary<long, TagInfo> tagMap = new Dictionary<long, TagInfo>();
            Dictionary<string, TagInfo> tagNoMap = new Dictionary<string, TagInfo>();
            // Channel numbers map to the last tag holding them, while tag numbers keep the first
            // tag, because TryAdd-style checking skips later duplicates.
            for (int tagIndex = 0; tagIndex < provider.TagNum; tagIndex++)
            {
                tagMap[provider.Tags[tagIndex].channelInfo.no] = provider.Tags[tagIndex];
                if (!tagNoMap.ContainsKey(provider.Tags[tagIndex].tagNo))
                {
                    tagNoMap.Add(provider.Tags[tagIndex].tagNo, provider.Tags[tagIndex]);
                }
            }

            for (int groupNo = 0; groupNo < setting.groups.Length; groupNo++)
            {
                bool foundInProvider = false;

                for (int waveNo = 0; waveNo < setting.groups[groupNo].waves.Length; waveNo++)
                {
                    WaveSetting w = setting.groups[groupNo].waves[waveNo];
                    TagInfo tag = null;

                    // Logical channel number takes priority; the tag ID is consulted only for
                    // waves with a negative channel number, and a wave with neither can never
                    // match.
                    if (w.logicalChNo >= 0)
                    {
                        tagMap.TryGetValue(w.logicalChNo, out tag);
                    }
                    else if(!string.IsNullOrEmpty(w.tagID))
                    {
                        tagNoMap.TryGetValue(w.tagID, out tag);
                    }

                    if (tag == null)
                    {
                        w.logicalChNo = -1;
                        w.tagID = string.Empty;
                        w.use = false;
                    }

                    // 
                    // if at laest one channel of this group exist in DataProvider, do not delete this group
                    //
                    if (tag != null && w.use)
                    {
                        foundInProvider = true;
                    }
                }

                // This can also switch a previously unused group back on if one of its in-use
                // waves matches.
                setting.groups[groupNo].use = foundInProvider;
            }
        }
        /// <summary>
        /// Merges all settings into one, prunes that merged copy against every provider, then
        /// replaces the list contents with one extracted setting per provider; null arguments or an
        /// empty list leave the list untouched.
        /// </summary>
        public static void CheckDisplaySetting(List<IDataProvider> providers, List<DisplaySetting> settings)
        {
            if (providers != null && settings != null && settings.Count > 0)
            {
                DisplaySetting mergedSetting = MergeDisplaySetting(settings);

                //
                // check existence channel and group of display setting
                //

                for (int groupNo = 0; groupNo < mergedSetting.groups.Length; groupNo++)
                {
                    bool foundInProvider = false;

                    for (int waveNo = 0; waveNo < mergedSetting.groups[groupNo].waves.Length; waveNo++)
                    {
                        WaveSetting w = mergedSetting.groups[groupNo].waves[waveNo];
                        // This lookup also passes monitorGroupNo, so a wave is matched inside the
                        // provider that its monitor group selects.
                        TagInfo tag = DataHelper.GetProviderTag(providers, w.monitorGroupNo, w.logicalChNo, w.tagID);

                        if (tag == null)
                        {
                            w.logicalChNo = -1;
                            w.tagID = string.Empty;
                            w.use = false;
                        }

                        // 
                        // if at laest one channel of this group exist in DataProvider, do not delete this group
                        //
                        if (tag != null && w.use)
                        {
                            foundInProvider = true;
                        }
                    }

                    mergedSetting.groups[groupNo].use = foundInProvider;
                }

                // The caller's original setting objects are dropped from the list; afterwards
                // settings.Count equals providers.Count and entry i belongs to providers[i].
                settings.Clear();

                for (int i = 0; i < providers.Count; i++)
                {
                    settings.Add(ExtractDisplaySetting(providers[i], mergedSetting));
                }
            }
        }
        /// <summary>
        /// In-place pruning of a single setting against all providers, matched by channel number or
        /// tag ID without monitorGroupNo; null arguments leave the setting untouched.
        /// </summary>
        public static void CheckDisplaySetting(List<IDataProvider> providers, DisplaySetting setting)
        {
            if (providers != null && setting != null)
            {
                //
                // check existence channel and group of display setting
                //

                for (int groupNo = 0; groupNo < setting.groups.Length; groupNo++)
                {
                    bool foundInProvider = false;

                    for (int waveNo = 0; waveNo < setting.groups[groupNo].waves.Length; waveNo++)
                    {
                        WaveSetting w = setting.groups[groupNo].waves[waveNo];
                        TagInfo tag = DataHelper.GetProviderTag(providers, w.logicalChNo, w.tagID);

                        if (tag == null)
                        {
                            w.logicalChNo = -1;
                            w.tagID = string.Empty;
                            w.use = false;
                        }

                        // 
                        // if at laest one channel of this group exist in DataProvider, do not delete this group
                        //
                        if (tag != null && w.use)
                        {
                            foundInProvider = true;
                        }
                    }

                    setting.groups[groupNo].use = foundInProvider;
                }
            }
        }
        /// <summary>
        /// Like the single-setting check against all providers, but a matched wave also gets its
        /// scale reset to the tag's current min and max; no null check is made on either argument.
        /// </summary>
        public static void ResetDisplaySettingScale(List<IDataProvider> providers, DisplaySetting setting)
        {
            //
            // check existence channel and group of display setting
            //

            for (int groupNo = 0; groupNo < setting.groups.Length; groupNo++)
            {
                bool foundInProvider = false;

                for (int waveNo = 0; waveNo < setting.groups[groupNo].waves.Length; waveNo++)
                {
                    WaveSetting w = setting.groups[groupNo].waves[waveNo];
                    TagInfo tag = DataHelper.GetProviderTag(providers, w.logicalChNo, w.tagID);

                    if (tag != null) // reset display setting scale
                    {
                        w.scaleMin = tag.channelInfo.min;
                        w.scaleMax = tag.channelInfo.max;
                    }
                    else
                    {
                        w.logicalChNo = -1;
                        w.tagID = string.Empty;
                        w.use = false;
                    }

                    // 
                    // if at laest one channel of this group exist in DataProvider, do not delete this group
                    //
                    if (tag != null)
                    {
                        foundInProvider = true;
                    }
                }

                setting.groups[groupNo].use = foundInProvider;
            }

        }
        /// <summary>
        /// Allocates 50 groups of tagNumPerGroup waves before filling, so with the defaults 2500
        /// slots are available for at most 2000 tags.
        /// </summary>
        public static DisplaySetting ConstructDisplaySetting(IDataProvider provider, int maxTagNum = 2000, int tagNumPerGroup = 50, LabelMode labelMode = LabelMode.GROUP_AND_CHANNEL, bool relativeTime = false, bool useTrip = true)
        {
            DisplaySetting displaySetting = new DisplaySetting(50, tagNumPerGroup);
            ConstructDisplaySetting(displaySetting, provider, maxTagNum, tagNumPerGroup, labelMode, relativeTime, useTrip);

            return displaySetting;
        }
        /// <summary>
        /// Returns true when settings are missing, fewer than the providers, or have no group left
        /// in use after pruning; in that last case displaySettings is rewritten by
        /// CheckDisplaySetting to one setting per provider.
        /// </summary>
        public static bool LackDisplaySetting(List<IDataProvider> providers, List<DisplaySetting> displaySettings)
        {
            // 
            // Return true if there is no valid displaysetting with given providers.
            // 

            bool isLack = false;

            // 
            // Does not any display setting
            //
            if (displaySettings == null)
            {
                isLack = true;
            }

            // 
            // does not enough display setting
            //
            if (isLack == false)
            {
                // A null providers list throws NullReferenceException here once displaySettings is
                // not null.
                isLack = (displaySettings.Count < providers.Count);
            }

            // 
            // check group use
            //
            if (isLack == false)
            {
                bool isValid = false;

                // Each pass merges the current list and replaces it with per-provider extractions.
                for (int i = 0; i < providers.Count; ++i)
                {
                    CheckDisplaySetting(providers, displaySettings);
                }

                // Scanning stops at the first group in use in any setting.
                for (int i = 0; i < displaySettings.Count && isValid == false; ++i)
                {
                    for (int j = 0; j < displaySettings[i].groups.Length && isValid == false; ++j)
                    {
                        isValid |= displaySettings[i].groups[j].use;
                    }
                }

                isLack = !isValid;
            }

            return isLack;
        }
        /// <summary>
        /// Lays out the tags of all providers one after another, so the first provider's tags fill
        /// the earliest slots; it uses the tag-list overload, so trip lines are always on.
        /// </summary>
        public static DisplaySetting ConstructDisplaySetting(List<IDataProvider> providers, int maxTagNum = 2000, int tagNumPerGroup = 50, LabelMode labelMode = LabelMode.GROUP_AND_CHANNEL, bool relativeTime = false)
        {
            DisplaySetting displaySetting = new DisplaySetting(50, (int)tagNumPerGroup);
            List<TagInfo> concatedTags = new List<TagInfo>();

            for (int i = 0; i < providers.Count; ++i)
            {
                concatedTags = concatedTags.Concat(providers[i].Tags).ToList();
            }

            ConstructDisplaySetting(displaySetting, concatedTags, maxTagNum, tagNumPerGroup, labelMode, relativeTime);

            return displaySetting;
        }
        /// <summary>
        /// Returns a deep copy of srcSetting in which waves with no matching tag in this provider
        /// are disabled; their channel number, tag ID and the group use flags are left as they
        /// were.
        /// </summary>
        public static DisplaySetting ExtractDisplaySetting(IDataProvider provider, DisplaySetting srcSetting)
        {
            // Matching the existed channels between the srcSetting with below.
            //  1. Logical Channel No
            //  2. Tag ID
            DisplaySetting targetSetting = Clone(srcSetting);

            int groupNum = targetSetting.groups.Length;
            // The wave count is taken from group 0 and used for every group, so all groups must
            // have at least that many waves.
            int waveNum = targetSetting.groups[0].waves.Length;

            for (int g = 0; g < groupNum; ++g)
            {
                for (int w = 0; w < waveNum; ++w)
                {
                    if (DataHelper.GetProviderTag(provider, targetSetting.groups[g].waves[w].logicalChNo, targetSetting.groups[g].waves[w].tagID) == null)
                    {
                        targetSetting.groups[g].waves[w].use = false;
                    }
                }
            }

            return targetSetting;
        }
        /// <summary>
        /// Builds one setting from several: groups and waves start as a deep copy of settings[0],
        /// and each slot is then taken from the first setting in the list where that wave is in
        /// use; null or empty input returns null.
        /// </summary>
        public static DisplaySetting MergeDisplaySetting(List<DisplaySetting> settings)
        {
            DisplaySetting mergedSetting = null;

            if (settings != null && settings.Count > 0)
            {
                mergedSetting = Clone(settings[0]);

                for (int g = 0; g < mergedSetting.groups.Length; g++)
                {
                    for (int w = 0; w < mergedSetting.groups[g].waves.Length; ++w)
                    {
                        // Example: if settings[0] has wave (0,3) unused and settings[1] has it in
                        // use, the merged wave (0,3) is a copy of settings[1]'s and group 0 is
                        // switched on; if no setting uses it, settings[0]'s copy stays.
                        for (int i = 0; i < settings.Count; ++i)
                        {
                            // Every setting must have at least as many groups and waves as
                            // settings[0], or this index throws.
                            if (settings[i].groups[g].waves[w].use)
                            {
                                // Only the use flag is merged at group level; name, zone mode and
                                // cursors stay those of settings[0].
                                mergedSetting.groups[g].use = true;

                                // Overwrite status of group
                                mergedSetting.groups[g].waves[w] = Clone(settings[i].groups[g].waves[w]);

                                break;
                            }
                        }
                    }
                }
            }
            return mergedSetting;
        }
        /// <summary>
        /// True when chNo appears among the first tagNum tags of the provider; tagNum is clipped to
        /// provider.TagNum, and zero or less always gives false.
        /// </summary>
        private static bool IsValidChannelNo(int chNo, IDataProvider provider, int tagNum)
        {
            bool bRet = false;
            for (int ti = 0; ti < tagNum && ti < provider.TagNum && !bRet; ti++)
            {
                bRet = provider.Tags[ti].channelInfo.no == chNo;
            }

            return bRet;
        }
        /// <summary>
        /// Appends provider tags from startTagIndex onward after the last slot that holds a
        /// channel, keeping existing waves whose channel is among the provider's first
        /// startTagIndex tags and disabling the rest.
        /// </summary>
        public static void AddNewTagToDisplaySetting(DisplaySetting setting, IDataProvider provider, int startTagIndex, int maxTagNum = 2000, int tagNumPerGroup = 50, bool useTrip = true)
        {
            for (int gi = 0; gi < setting.groups.Length; gi++)
            {
                for (int wi = 0; wi < setting.groups[gi].waves.Length; wi++)
                {
                    WaveSetting w = setting.groups[gi].waves[wi];
                    // Only the channel number is checked and cleared here; a wave's tagID is left
                    // unchanged.
                    if (w.logicalChNo >= 0)
                    {
                        if (!IsValidChannelNo((int)w.logicalChNo, provider, startTagIndex))
                        {
                            w.logicalChNo = -1;
                            w.use = false;
                        }
                    }
                }
            }

            // Searches from the last group and last wave backwards; the loop ends as soon as both
            // indices are set, so this finds the final occupied slot.
            int groupNo = -1;
            int waveNo = -1;
            for (int gi = setting.groups.Length - 1; gi >= 0 && (groupNo < 0 && waveNo < 0); gi--)
            {
                for (int wi = setting.groups[gi].waves.Length - 1; wi >= 0 && (groupNo < 0 && waveNo < 0); wi--)
                {
                    if (setting.groups[gi].waves[wi].logicalChNo >= 0)
                    {
                        groupNo = gi;
                        waveNo = wi;
                    }
                }
            }

            // If no slot holds a channel number, filling starts at the first wave of group 0.
            if (groupNo < 0)
            {
                groupNo = 0;
                waveNo = -1;
                setting.groups[0].use = true;
            }
            // The group holding the last occupied slot; groups newly opened below copy its zone
            // mode and lines per data.
            GroupSetting srcGroup = setting.groups[groupNo];

            // The wave count of group 0 decides when a group is full, so groups are assumed to
            // share one size.
            if (waveNo == setting.groups[0].waves.Length - 1) // If last wave of current group has an assigned logical channel
            {
                ++groupNo;
                waveNo = 0;
            }
            else // Go to next wave
            {
                ++waveNo;
            }

            // If waveNo is not an invalid value, add a new logical channel. 
            if (groupNo < setting.groups.Length - 1 || (groupNo == setting.groups.Length - 1 && waveNo < setting.groups[0].waves.Length - 1))
            {
                // Tags are taken in provider order starting at startTagIndex and never beyond
                // maxTagNum.
                for (int ti = startTagIndex; ti < provider.TagNum && ti < maxTagNum; ++ti)
                {
                    //
                    // Initialize new group properties after the given group
                    //
                    GroupSetting group = setting.groups[groupNo];

                    // Reference comparison: only a group other than the one already holding
                    // channels is renamed and reset, so the existing group keeps its name and
                    // cursors.
                    if (group != srcGroup) // new group
                    {
                        group.use = true;
                        group.groupName = MakeGroupNameString(groupNo);
                        group.zoneMode = srcGroup.zoneMode;
                        group.dataPerLine = srcGroup.dataPerLine;
                        group.cursorA = -1;
                        group.cursorB = -1;
                        group.viewStartDataNo = 0;
                    }

                    //
                    // Initialize New Channel's Setting
                    //
                    ChannelInfo info = provider.Tags[ti].channelInfo;
                    WaveSetting wave = group.waves[waveNo];
                    wave.logicalChNo = info.no;
                    wave.use = true;
                    wave.scaleMin = info.min; // store the original min and max
                    wave.scaleMax = info.max;
                    wave.zoneMin = 0;
                    wave.zoneMax = 100;
                    wave.format = DigitFormat.VALUE;
                    wave.meterType = MeterType.MONITOR;
                    // monitorGroupNo and tagID are not assigned here, so the slot keeps whatever
                    // values it already had.
                    wave.color = GroupSetting.GetColor(waveNo);

                    wave.yAxis.no = (short)waveNo;
                    wave.yAxis.type = AxisType.PLUS;
                    wave.yAxis.titleMode = TitleMode.YA_1;
                    wave.yAxis.title = "";
                    wave.yAxis.tripUse[0] = useTrip;
                    wave.yAxis.tripValue[0] = info.max;
                    wave.yAxis.tripColor[0] = GroupSetting.GetColor(0);
                    wave.yAxis.tripUse[1] = useTrip;
                    wave.yAxis.tripValue[1] = info.min;
                    wave.yAxis.tripColor[1] = GroupSetting.GetColor(1);
                    wave.yAxis.tripUse[2] = false;
                    wave.yAxis.tripValue[2] = info.max;
                    wave.yAxis.tripColor[2] = GroupSetting.GetColor(2);
                    wave.yAxis.tripUse[3] = false;
                    wave.yAxis.tripValue[3] = info.min;
                    wave.yAxis.tripColor[3] = GroupSetting.GetColor(3);
                    wave.yAxis.frontChNo = -1;
                    wave.yAxis.gridUse = false;
                    wave.yAxis.gridValue = 1;

                    // After each placed tag the slot advances; the two checks below then move to
                    // the next group or end the loop.
                    ++waveNo; // move to next channel

                    if (waveNo >= (int)tagNumPerGroup - 1)
                    {
                        ++groupNo;
                        waveNo = 0;
                    }

                    if (groupNo >= setting.groups.Length - 1)
                    {
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// Rebuilds a setting after the provider changes: waves whose channel is absent from
        /// oldProvider are disabled, then tags that newProvider has beyond oldProvider.TagNum are
        /// appended after the last occupied slot, with the first hideChNum of them hidden.
        /// </summary>
        public static void ReconstructDisplaySetting(DisplaySetting setting, IDataProvider newProvider, IDataProvider oldProvider, int hideChNum = 0, int maxTagNum = 2000, int tagNumPerGroup = 50, bool useTrip = true)
        {
            //
            // 1. Reset wave settings if does not match the old provider.
            //
            for (int gi = 0; gi < setting.groups.Length; gi++)
            {
                for (int wi = 0; wi < setting.groups[gi].waves.Length; wi++)
                {
                    WaveSetting w = setting.groups[gi].waves[wi];
                    if (w.logicalChNo >= 0)
                    {
                        // Each wave is checked against all of oldProvider's tags; only the channel
                        // number is cleared, and tagID is left as it was.
                        if (!IsValidChannelNo((int)w.logicalChNo, oldProvider, oldProvider.TagNum))
                        {
                            w.logicalChNo = -1;
                            w.use = false;
                        }
                    }
                }
            }

            //
            // 2. Check Current Group No and Wave No.
            //
            int groupNo = -1;
            // Same backward search as in AddNewTagToDisplaySetting: the first hit from the end is
            // the last occupied slot.
            int waveNo = -1;
            for (int gi = setting.groups.Length - 1; gi >= 0 && (groupNo < 0 && waveNo < 0); gi--)
            {
                for (int wi = setting.groups[gi].waves.Length - 1; wi >= 0 && (groupNo < 0 && waveNo < 0); wi--)
                {
                    if (setting.groups[gi].waves[wi].logicalChNo >= 0)
                    {
                        groupNo = gi;
                        waveNo = wi;
                    }
                }
            }

            // If no slot holds a channel number, filling starts at the first wave of group 0.
            if (groupNo < 0)
            {
                groupNo = 0;
                waveNo = -1;
                setting.groups[0].use = true;
            }
            GroupSetting srcGroup = setting.groups[groupNo];

            if (waveNo == setting.groups[0].waves.Length - 1) // If last wave of current group has an assigned logical channel
            {
                ++groupNo;
                waveNo = 0;
            }
            else // Go to next wave
            {
                ++waveNo;
            }

            // Colour index for the appended waves; it starts at 0 independently of the slot
            // number, unlike the other builders.
            int newChIdx = 0; // usage of colors


            // If waveNo is not an invalid value, add a new logical channel. 
            if (groupNo < setting.groups.Length - 1 || (groupNo == setting.groups.Length - 1 && waveNo < setting.groups[0].waves.Length - 1))
            {
                // New tags are assumed to be those at indices oldProvider.TagNum and above in
                // newProvider.
                for (int ti = oldProvider.TagNum; ti < newProvider.TagNum && ti < maxTagNum; ++ti)
                {
                    //
                    // Initialize new group properties after the given group
                    //
                    GroupSetting group = setting.groups[groupNo];

                    if (group != srcGroup) // new group
                    {
                        group.use = true;
                        group.groupName = MakeGroupNameString(groupNo);
                        group.zoneMode = srcGroup.zoneMode;
                        group.dataPerLine = srcGroup.dataPerLine;
                        group.cursorA = -1;
                        group.cursorB = -1;
                        group.viewStartDataNo = 0;
                    }

                    //
                    // Initialize New Channel's Setting
                    //
                    ChannelInfo info = newProvider.Tags[ti].channelInfo;
                    WaveSetting wave = group.waves[waveNo];
                    wave.logicalChNo = info.no;
                    // Example: old provider 10 tags, new 16, hideChNum 3: tags 10 to 12 are hidden
                    // and 13 to 15 are shown.
                    wave.use = ((ti - oldProvider.TagNum) < hideChNum) ? false : true;
                    wave.scaleMin = info.min; // store the original min and max
                    wave.scaleMax = info.max;
                    wave.zoneMin = 0;
                    wave.zoneMax = 100;
                    wave.format = DigitFormat.VALUE;
                    wave.meterType = MeterType.MONITOR;
                    wave.color = GroupSetting.GetColor(newChIdx++);

                    // With hideChNum 3 the colour index cycles 0, 1, 2, 0, 1, 2; with 0 it simply
                    // keeps increasing.
                    if (hideChNum > 0)
                    {
                        if (newChIdx >= hideChNum)
                        {
                            newChIdx = 0;
                        }
                    }

                    // As in the other builders, the axis number follows the slot within the group.
                    wave.yAxis.no = (short)waveNo;
                    wave.yAxis.type = AxisType.PLUS;
                    wave.yAxis.titleMode = TitleMode.YA_1;
                    wave.yAxis.title = "";
                    wave.yAxis.tripUse[0] = useTrip;
                    wave.yAxis.tripValue[0] = info.max;
                    wave.yAxis.tripColor[0] = GroupSetting.GetColor(0);
                    wave.yAxis.tripUse[1] = useTrip;
                    wave.yAxis.tripValue[1] = info.min;
                    wave.yAxis.tripColor[1] = GroupSetting.GetColor(1);
                    wave.yAxis.tripUse[2] = false;
                    wave.yAxis.tripValue[2] = info.max;
                    wave.yAxis.tripColor[2] = GroupSetting.GetColor(2);
                    wave.yAxis.tripUse[3] = false;
                    wave.yAxis.tripValue[3] = info.min;
                    wave.yAxis.tripColor[3] = GroupSetting.GetColor(3);
                    wave.yAxis.frontChNo = -1;
                    wave.yAxis.gridUse = false;
                    wave.yAxis.gridValue = 1;

                    ++waveNo; // move to next channel

                    if (waveNo >= (int)tagNumPerGroup - 1)
                    {
                        ++groupNo;
                        waveNo = 0;
                    }

                    if (groupNo >= setting.groups.Length - 1)
                    {
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// One-based, at least four digits: index 0 gives "Tag0001" and 12345 gives "Tag12346".
        /// </summary>
        public static string MakeTagIndexString(int tagIndex)
        {
            return string.Format("Tag{0:0000}", tagIndex + 1);
        }
        /// <summary>
        /// One-based, at least two digits: index 0 gives "Group 01", 99 gives "Group 100".
        /// </summary>
        public static string MakeGroupNameString(int groupIndex)
        {
            return string.Format("Group {0:00}", groupIndex + 1);
        }
        /// <summary>
        /// Deep copy of a whole setting: top-level flags are copied, every group is cloned, and
        /// data marks are copied through CloneDataMarks.
        /// </summary>
        public static DisplaySetting Clone(DisplaySetting setting)
        {
            int groupNum = setting.groups.Length;
            // The constructor size comes from group 0, but each cloned group keeps its own wave
            // count because Clone(GroupSetting) reads it per group.
            int waveNum = setting.groups[0].waves.Length;

            DisplaySetting cloned = new DisplaySetting(groupNum, waveNum);
            cloned.dimensionAutoConvert = setting.dimensionAutoConvert;
            cloned.labelMode = setting.labelMode;
            cloned.showAlarm = setting.showAlarm;
            cloned.timeMode = setting.timeMode;
            cloned.autoX = setting.autoX;
            cloned.autoY = setting.autoY;
            cloned.isLink = setting.isLink;
            cloned.nextMarkNo = setting.nextMarkNo;

            // The groups the constructor created are replaced by clones of the source groups.
            cloned.groups = new GroupSetting[groupNum];
            for (int i = 0; i < groupNum; i++)
            {
                cloned.groups[i] = Clone(setting.groups[i]);
            }

            CloneDataMarks(setting, cloned);

            return cloned;
        }
        /// <summary>
        /// Replaces the first groupNum groups of dst with deep copies from src; both must have at
        /// least groupNum groups, and later groups in dst are left alone.
        /// </summary>
        public static void CopyDisplayGroups(DisplaySetting src, DisplaySetting dst, int groupNum)
        {
            for (int i = 0; i < groupNum; i++)
            {
                dst.groups[i] = Clone(src.groups[i]);
            }
        }
        /// <summary>
        /// Clears dst's marks and then adds each mark of src in key order of src.dataMarks.
        /// </summary>
        public static void CloneDataMarks(DisplaySetting src, DisplaySetting dst)
        {
            dst.ResetMarks();
            foreach (int id in src.dataMarks.Keys)
            {
                dst.AddMark(src.dataMarks[id]);
            }
        }
        /// <summary>
        /// True as soon as one in-use wave of the group matches a tag in the provider; disabled
        /// waves are ignored, and groupNo must be a valid group index.
        /// </summary>
        public static bool CheckGroupChannels(IDataProvider provider, DisplaySetting setting, int groupNo)
        {
            bool bRet = false;
            GroupSetting group = setting.groups[groupNo];

            for (int i = 0; i < group.waves.Length; i++)
            {
                if (group.waves[i].use)
                {
                    if (DataHelper.GetProviderTag(provider, group.waves[i].logicalChNo, group.waves[i].tagID) != null)
                    {
                        bRet = true;
                        break;
                    }
                }
            }

            return bRet;
        }
        /// <summary>
        /// Deep copy of a group: scalar fields are copied and every wave is cloned, so edits to the
        /// copy never reach the source waves.
        /// </summary>
        public static GroupSetting Clone(GroupSetting group)
        {
            int wave_num = group.waves.Length;
            GroupSetting cloned = new GroupSetting(wave_num);
            cloned.cursorA = group.cursorA;
            cloned.cursorB = group.cursorB;
            cloned.dataPerLine = group.dataPerLine;
            cloned.groupName = group.groupName;
            cloned.limitMode = group.limitMode;
            cloned.lineWidth = group.lineWidth;
            cloned.showCursorValue = group.showCursorValue;
            cloned.use = group.use;
            cloned.viewStartDataNo = group.viewStartDataNo;
            cloned.zoneMode = group.zoneMode;

            cloned.waves = new WaveSetting[wave_num];
            for (int i = 0; i < wave_num; i++)
            {
                cloned.waves[i] = Clone(group.waves[i]);
            }

            return cloned;
        }
        /// <summary>
        /// Copies each wave field; colour and axis are cloned, while tagID is a string and so can
        /// be shared without effect.
        /// </summary>
        public static WaveSetting Clone(WaveSetting wave)
        {
            WaveSetting cloned = new WaveSetting();

            cloned.index = wave.index;
            cloned.logicalChNo = wave.logicalChNo;
            cloned.use = wave.use;
            cloned.scaleMin = wave.scaleMin;
            cloned.scaleMax = wave.scaleMax;
            cloned.zoneMin = wave.zoneMin;
            cloned.zoneMax = wave.zoneMax;
            cloned.format = wave.format;
            cloned.meterType = wave.meterType;
            cloned.color = Clone(wave.color);
            cloned.yAxis = Clone(wave.yAxis);
            cloned.monitorGroupNo = wave.monitorGroupNo;
            cloned.tagID = wave.tagID;

            return cloned;
        }
        /// <summary>
        /// The number of trip lines comes from tripValue, so tripUse and tripColor must be at least
        /// that long; each trip colour is cloned.
        /// </summary>
        public static YAxisSetting Clone(YAxisSetting axis)
        {
            YAxisSetting cloned = new YAxisSetting();
            cloned.no = axis.no;
            cloned.mode = axis.mode;
            cloned.type = axis.type;
            cloned.titleMode = axis.titleMode;
            cloned.title = axis.title;
            cloned.frontChNo = axis.frontChNo;
            cloned.gridUse = axis.gridUse;
            cloned.gridValue = axis.gridValue;

            int tripNum = axis.tripValue.Length;
            cloned.tripUse = new bool[tripNum];
            cloned.tripValue = new double[tripNum];
            cloned.tripColor = new ColorValue[tripNum];

            for (int i = 0; i < tripNum; i++)
            {
                cloned.tripUse[i] = axis.tripUse[i];
                cloned.tripValue[i] = axis.tripValue[i];
                cloned.tripColor[i] = Clone(axis.tripColor[i]);
            }

            return cloned;
        }
        /// <summary>
        /// Copies the four alpha, red, green and blue channels into a new ColorValue.
        /// </summary>
        public static ColorValue Clone(ColorValue color)
        {
            ColorValue cloned = new ColorValue();

            cloned.A = color.A;
            cloned.R = color.R;
            cloned.G = color.G;
            cloned.B = color.B;

            return cloned;
        }
    }
}
