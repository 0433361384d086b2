/*
 * Holds the MarkImage children of a trend graph, creating them from mark data and forwarding their
 * events and picture callbacks to its own. Owners therefore set ReqMarkImage and DeleteMarkImage
 * once, on the manager. Drawing runs in two passes: Draw paints icons for marks whose data number
 * lies in the axis's visible range, and DrawMarkImage paints pictures whose data span overlaps
 * that range. Deleting a mark also asks for its picture file to be deleted. Setup should supply
 * the provider before marks are appended.
 */
using System;
using System.Drawing;
using System.Collections.Generic;

using MelviRix.Data.Core;
using MelviRix.Graph.Core;
using MelviRix.Platform;
using MelviRix.Platform.Drawer;

namespace MelviRix.Graph.Trend
{
	public class MarkImageManager : GraphGroup
	{
		/// <summary>
		/// Each child takes this provider when it is created, so a later Setup call does not reach
		/// marks that already exist.
		/// </summary>
		protected IDataProvider provider;
		public MarkImage SelectedMark { get; private set; }

        public Func<string, Image> ReqMarkImage;
        public Action<string> DeleteMarkImage;

		public MarkImageManager(GraphObj parent = null, int x = 0, int y = 0, int width = 0, int height = 0) : base(parent, x, y, width, height, 0, FillMode.Normal)
		{
			this.provider = null;
			this.SelectedMark = null;
		}

		public void Setup(IDataProvider provider)
		{
			this.provider = provider;
		}

		public virtual void DrawMarkImage(object dc)
		{
			if(children != null)
			{
				long start, end;
				GetDrawArea(out start, out end);

				foreach(MarkImage i in children)
				{
					long left = i.GetImageLeftDataNo();
					long right = i.GetImageRightDataNo();
					
					// A picture is drawn when its data span overlaps the visible range, even if
					// its icon lies off screen.
					if(i.Visible && end >= left && start <= right)
					{
						i.DrawMarkImage( dc );
					}
				}
			}
		}

		public virtual void AppendMark(int markNo, long group, long no, string label)
		{
			MarkImage child = new MarkImage(this, markNo, group, no, label, provider);
			child.Activated += this.OnActivated;
			child.ValueChanged += this.OnValueChanged;
            child.ContextActivated = (sender, args) => { ContextActivated?.Invoke(sender, args); };

			// These forward to the manager's delegates at call time, so reassigning the manager's
			// callbacks later still reaches existing marks.
			child.ReqMarkImage = (file) => { return ReqMarkImage?.Invoke(file); };
			child.DeleteMarkImage = (file) => { DeleteMarkImage?.Invoke(file); };

			child.SetScale(this.isPrint, this.xScale, this.yScale);
		}
		
		public virtual void AppendMark(MarkData mkdata)
		{
			AppendMark(mkdata.MarkNo, mkdata.Group, mkdata.DataNo, mkdata.Label);
		}
		
		public void DeleteAll()
		{
			// The children are copied first because DeleteMark removes them from the collection
			// being iterated.
			List<GraphObj> list = new List<GraphObj>();
			
			if(children != null)
			{
				foreach(MarkImage i in children)
				{
					list.Add(i);
				}
			
				foreach(MarkImage i in list)
				{
					this.DeleteMark(i);
				}
			}
		}

		public void DeleteMark(long start, long end)
		{
			List<GraphObj> list = new List<GraphObj>();
			
			if(children != null)
			{
				foreach(MarkImage i in children)
				{
					// Both ends of the range are inclusive.
					if(i.DataNo >= start && i.DataNo <= end)
					{
						list.Add(i);
					}
				}
			
				foreach(MarkImage i in list)
				{
					this.DeleteMark(i);
				}
			}
		}
		
		public void DeleteMark(MarkImage mark)
		{
			if(mark != null)
			{	
				// The picture file is deleted before the mark is removed from the group.
				mark.DeleteImage();
				this.RemoveGraph(mark);
			}
		}
		
		public void GetDrawArea(out long start, out long end)
		{
			TrendGraph graph = (this.parent as TrendGraph);
			
			graph.XAxis.GetDrawArea(out start, out end);
		}

		public MarkImage GetMark(int no)
		{
			return this.GetChild(no, typeof(MarkImage)) as MarkImage;
		}

		public override void Draw(object dc)
		{
			DrawPrivate(dc);
			
			if(children != null)
			{
				long start, end;
				GetDrawArea(out start, out end);

				foreach(MarkImage i in children)
				{
					// An icon is drawn only when its own data number is inside the visible range.
					if(i.Visible && i.DataNo >= start && i.DataNo <= end)
					{
						i.Draw(dc);
					}
				}
			}
		}

		public override void Erase(object dc)
		{
			Rectangle rect = new Rectangle();

			if(!this.Rect.IsEmpty)
			{
				DrawIF.SaveState( dc );
				this.Clip( dc );	
				this.GetLocation( out rect);
				// Only the manager's own area is cleared to the background, inside its clip.
				DrawIF.FillRectangle( dc, this.GetBackground(), rect );
				DrawIF.RestoreState( dc );
			}
		}

		public override void DrawPrivate(object dc)
		{
		}

		public override bool IsSelected(Point point, bool visible, bool enable)
		{
			bool res = false;
			
			if(children != null)
			{
				foreach(MarkImage i in children)
				{
					// The first child hit in child order wins. SelectedMark keeps its previous
					// value when nothing is hit.
					if( i.IsSelected(point, visible, enable) )
					{
						SelectedMark = i;

						res = true;

						break;
					}
				}
			}
			
			return res;
		}
		
		protected void OnActivated(object sender, EventArgs args)
		{
			if(Activated != null)
			{
				Activated(sender, args);
			}
		}
		
		protected void OnValueChanged(object sender, EventArgs args)
		{
			if(ValueChanged != null)
			{
				ValueChanged(sender, args);
			}
		}
	}
}
