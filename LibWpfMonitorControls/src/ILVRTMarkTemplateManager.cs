/*
 * Contract for listing stored mark templates and saving one by id and name.
 */
using System.Collections.Generic;
using MelviRix.Data.Core;

namespace MelviRix.WPF.Controls.Monitor
{
    public interface ILVRTMarkTemplateManager
    {
        List<LVRTMarkTemplate> GetTemplates();
        bool SaveTemplate(int id, string name, MarkLVRTParam Param);
    }
}
