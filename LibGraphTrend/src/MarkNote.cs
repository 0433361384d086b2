/*
 * Defines the note mark and its manager. AppendMark creates a MarkNote with the manager as parent
 * and the manager's provider, connects its events, and gives it the manager's print mode and
 * scales.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using MelviRix.Data.Core;
using MelviRix.Graph.Core;
using MelviRix.Platform;

namespace MelviRix.Graph.Trend
{
    /// <summary>
    /// Cursor mark that carries a note (the mark's text) in its note box.
    /// </summary>
    public class MarkNote : MarkCursor
    {
        public MarkNote(GraphObj parent, int markNo, long group, long dataNo, string note, IDataProvider provider)
            : base(parent, markNo, group, dataNo, note, provider)
        {
        }
    }

    /// <summary>
    /// Holds the note marks of a trend screen.
    /// </summary>
    public class MarkNoteManager : MarkCursorManager
    {
        public MarkNoteManager(GraphObj parent = null, int x = 0, int y = 0, int width = 0, int height = 0)
            : base(parent, x, y, width, height)
        {
        }

        public override void AppendMark(int markNo, long group, long no, string note)
        {
            MarkNote mark = new MarkNote(this, markNo, group, no, note, this.provider);
            // Combined with any handler the mark already has. ContextActivated is instead replaced
            // by a forwarder that reads the manager's event only when it fires, so later
            // subscribers there are reached.
            mark.Activated = (EventHandler)mark.Activated + OnActivated;
            mark.ValueChanged = (EventHandler)mark.ValueChanged + OnValueChanged;
            mark.ContextActivated = new EventHandler((sender, args) => ContextActivated?.Invoke(sender, args));
            mark.SetScale(this.isPrint, this.xScale, this.yScale);
        }
    }
}
