/*
 * Builds the quest block of the profile details from a PMC's quest list: the total, a count per
 * status (the failed count merges three failure statuses), and then entries for started and ready
 * quests. It returns null when there is no character or no quests.
 */
using CydeLia.Server.Core.Models.Eft.Common;
using CydeLia.Server.Core.Models.Enums;
using CydeLia.Server.Web.Models.Database;

namespace CydeLia.Server.Web.Pages;

public partial class ProfileControlPage
{
    /// <summary>The quest summary of the details modal: counts by status and the latest quests in progress.</summary>
    private DatabaseDetailSection? BuildQuestSection(PmcData? pmc)
    {
        var quests = pmc?.Quests;
        if (quests == null || quests.Count == 0)
        {
            return null;
        }

        var values = new List<DatabaseDetailValue>
        {
            new("Quests tracked", quests.Count.ToString("N0"), false),
            new("Started", CountQuestStatus(quests, QuestStatusEnum.Started).ToString("N0"), false),
            new("Ready to finish", CountQuestStatus(quests, QuestStatusEnum.AvailableForFinish).ToString("N0"), false),
            new("Completed", CountQuestStatus(quests, QuestStatusEnum.Success).ToString("N0"), false),
            new("Failed", CountQuestStatus(quests, QuestStatusEnum.Fail, QuestStatusEnum.FailRestartable, QuestStatusEnum.MarkedAsFailed).ToString("N0"), false)
        };

        // The quest templates are passed so the entries can be matched to their quests.
        AddQuestValues(values, "Started", quests, TemplateTable.Quests, QuestStatusEnum.Started);
        AddQuestValues(values, "Ready", quests, TemplateTable.Quests, QuestStatusEnum.AvailableForFinish);

        return new DatabaseDetailSection("Quests", values);
    }
}
