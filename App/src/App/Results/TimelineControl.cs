/*
 * Draws a zoomable time track with tick labels, a selection range with two drag handles, a
 * playhead, and markers for expected and recorded sample times, and turns mouse and keyboard input
 * into changes of these. Every time is in seconds within 0..duration, and the visible window
 * viewStart..viewEnd maps onto the track pixels through ToX and ToTime. Reset has to run first,
 * because SetWindow, Zoom and mouse input do nothing while duration is zero. Hosts subscribe
 * through the Add/Remove pairs and are told when the range, the window or the integer Value
 * changes, or when a playhead drag ends.
 */
using System; using System.Collections.Generic; using System.Drawing; using System.Drawing.Drawing2D; using System.Globalization; using System.Windows.Forms; using App.Strings;
// Reusable timeline overview/minimap. It owns viewport state, timecode ticks, playhead, selection range and recorded-time markers.
namespace App.Results { internal sealed class TimelineControl:Control { private int currentValue,maximum,dragMode,dragOriginX,minimum; private double duration,rangeStart,rangeEnd,position,viewStart,viewEnd,dragViewStart,dragViewEnd; private EventHandler valueChanged,rangeChanged,windowChanged; private Action<double> positionCommitted; private Func<double,string> formatTime; private double recordInterval; private double[] recordedTimes=new double[0];
 /// <summary>
 /// Rebuilt on every paint by DrawMarkers, so it holds only the markers drawn in the last paint.
 /// </summary>
 internal readonly List<RecordedMarker>markers=new List<RecordedMarker>();
 /// <summary>
 /// Double buffering with all painting in WM_PAINT keeps redraws during drags from flickering.
 /// Selectable plus TabStop lets the control take focus, which the key handling needs.
 /// </summary>
 public TimelineControl(){SetStyle(ControlStyles.UserPaint|ControlStyles.ResizeRedraw|ControlStyles.Selectable|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);TabStop=true;BackColor=Color.FromArgb(247,249,252);AccessibleName=StringTable.StringAt352();Height=78;}
 /// <summary>
 /// Value is clamped to 0..maximum and raises valueChanged only on a real change: with Maximum 10,
 /// setting 15 stores 10, and setting 10 again raises nothing.
 /// </summary>
 public int Minimum{get{return minimum;}set{minimum=value;}} public int Maximum{get{return maximum;}set{maximum=Math.Max(0,value);Invalidate();}} public int Value{get{return currentValue;}set{int clamped=Math.Max(0,Math.Min(maximum,value));if(currentValue==clamped)return;currentValue=clamped;if(valueChanged!=null)valueChanged(this,EventArgs.Empty);Invalidate();}}
 public void AddValueChanged(EventHandler value){valueChanged+=value;} public void RemoveValueChanged(EventHandler value){valueChanged-=value;} public void AddRangeChanged(EventHandler value){rangeChanged+=value;} public void RemoveRangeChanged(EventHandler value){rangeChanged-=value;} public void AddWindowChanged(EventHandler value){windowChanged+=value;} public void RemoveWindowChanged(EventHandler value){windowChanged-=value;} public void AddPositionCommitted(Action<double> value){positionCommitted+=value;} public void RemovePositionCommitted(Action<double> value){positionCommitted-=value;} public Func<double,string> FormatTime{get{return formatTime;}set{formatTime=value;}}
 public double Duration{get{return duration;}} public double RangeStart{get{return rangeStart;}} public double RangeEnd{get{return rangeEnd;}} public double ViewStart{get{return viewStart;}} public double ViewEnd{get{return viewEnd;}}
 /// <summary>
 /// Negative seconds become 0. The view returns to the whole duration and recorded data is cleared.
 /// SetRange raises rangeChanged only if the range moved, but windowChanged is always raised.
 /// </summary>
 public void Reset(double seconds){duration=Math.Max(0,seconds);position=0;viewStart=0;viewEnd=duration;recordInterval=0;recordedTimes=new double[0];SetRange(0,duration);if(windowChanged!=null)windowChanged(this,EventArgs.Empty);Invalidate();}
 /// <summary>
 /// The span is at least max(1e-12, duration*1e-9), capped at duration, and the window is shifted
 /// rather than shrunk to stay inside 0..duration. With duration 100, SetWindow(95,110) keeps span
 /// 15 and gives 85..100.
 /// </summary>
 public void SetWindow(double from,double to){if(double.IsNaN(from)||double.IsNaN(to)||double.IsInfinity(from)||double.IsInfinity(to)||duration<=0)return;double span=Math.Max(Math.Min(duration,Math.Max(1e-12,duration*1e-9)),Math.Min(duration,to-from));viewStart=Math.Max(0,Math.Min(duration-span,from));viewEnd=Math.Min(duration,viewStart+span);Invalidate();if(windowChanged!=null)windowChanged(this,EventArgs.Empty);}
 /// <summary>
 /// The anchor keeps its fractional place in the window: in view 0..100 with anchor 25 and factor
 /// .5, the fraction is .25, the new span 50, and the window 12.5..62.5. An anchor outside the view
 /// is clamped to the nearer edge.
 /// </summary>
 public void Zoom(double factor,double anchor){if(duration<=0||viewEnd<=viewStart)return;double span=viewEnd-viewStart;double anchorFraction=Math.Max(0,Math.Min(1,(anchor-viewStart)/span));double newSpan=span*factor;SetWindow(anchor-anchorFraction*newSpan,anchor+(1-anchorFraction)*newSpan);}
 /// <summary>
 /// The shift is a fraction of the current span, and SetWindow's clamping makes panning stop at 0
 /// or duration.
 /// </summary>
 public void Pan(double fraction){double shift=(viewEnd-viewStart)*fraction;SetWindow(viewStart+shift,viewEnd+shift);}
 /// <summary>
 /// Centers the current span on the playhead, though near either end the clamping in SetWindow
 /// leaves it off center.
 /// </summary>
 public void FocusPlayhead(){double span=viewEnd-viewStart;SetWindow(position-span/2,position+span/2);}
 /// <summary>
 /// Only clamps and redraws; no event is raised, so programmatic moves never reach
 /// positionCommitted.
 /// </summary>
 public void SetPosition(double seconds){position=Math.Max(0,Math.Min(duration,seconds));Invalidate();}
 /// <summary>
 /// Both ends are clamped into 0..duration, with to at least from. An empty range is rejected while
 /// duration is positive but allowed as 0..0 when duration is 0.
 /// </summary>
 public void SetRange(double from,double to){if(double.IsNaN(from)||double.IsNaN(to)||double.IsInfinity(from)||double.IsInfinity(to))return;from=Math.Max(0,Math.Min(duration,from));to=Math.Max(from,Math.Min(duration,to));if(duration>0&&to<=from)return; bool changed=rangeStart!=from||rangeEnd!=to;rangeStart=from;rangeEnd=to;Invalidate();if(changed&&rangeChanged!=null)rangeChanged(this,EventArgs.Empty);}
 /// <summary>
 /// The track has a 28-pixel margin on each side. With Width 456 the track is 400 px wide, so with
 /// view 10..20, x=128 gives ToTime 10+100/400*10=12.5. ToTime clamps to the visible window.
 /// </summary>
 private float TrackLeft{get{return 28;}}private float TrackWidth{get{return Math.Max(1,Width-56);}}private float ToX(double time){return TrackLeft+(float)(viewEnd<=viewStart?0:(time-viewStart)/(viewEnd-viewStart))*TrackWidth;}private double ToTime(int x){return Math.Max(viewStart,Math.Min(viewEnd,viewStart+(x-TrackLeft)/TrackWidth*(viewEnd-viewStart)));}private string FormatLabel(double time){return formatTime!=null?formatTime(time):time.ToString(StringTable.StringAt353(),CultureInfo.InvariantCulture);}
 /// <summary>
 /// Layers are painted back to front: panel, baseline, track, the selection clipped to the view,
 /// markers, then ticks. The tick step is 1, 2, 5 or 10 times a power of ten. With a 400 px track
 /// and view 0..37, tickCount is 4, rawStep 9.25 and step 10, giving ticks at 0, 10, 20 and 30. A
 /// label is skipped when it would start within 8 px of the previous one.
 /// </summary>
 protected override void OnPaint(PaintEventArgs e){base.OnPaint(e);Graphics g=e.Graphics;g.SmoothingMode=SmoothingMode.AntiAlias;using(SolidBrush back=new SolidBrush(Color.White))g.FillRectangle(back,TrackLeft-12,5,TrackWidth+24,51);using(Pen baseline=new Pen(Color.FromArgb(226,232,240)))g.DrawLine(baseline,TrackLeft-12,56,TrackLeft+TrackWidth+12,56);using(Pen track=new Pen(Color.FromArgb(219,226,235),4)){track.StartCap=track.EndCap=LineCap.Round;g.DrawLine(track,TrackLeft,31,TrackLeft+TrackWidth,31);}double selFrom=Math.Max(rangeStart,viewStart),selTo=Math.Min(rangeEnd,viewEnd);if(selTo>=selFrom){using(SolidBrush selFill=new SolidBrush(Enabled?Color.FromArgb(232,241,252):Color.FromArgb(236,238,241)))g.FillRectangle(selFill,ToX(selFrom),18,Math.Max(1,ToX(selTo)-ToX(selFrom)),37);using(Pen selLine=new Pen(Enabled?Color.FromArgb(98,154,214):Color.Silver,3))g.DrawLine(selLine,ToX(selFrom),31,ToX(selTo),31);}DrawMarkers(g);float lastLabelEnd=-1;int tickCount=Math.Max(1,Math.Min(5,(int)TrackWidth/100));double rawStep=(viewEnd-viewStart)/tickCount,magnitude=rawStep>0?Math.Pow(10,Math.Floor(Math.Log10(rawStep))):1,normalized=rawStep/magnitude,step=(normalized<=1?1:normalized<=2?2:normalized<=5?5:10)*magnitude,firstTick=Math.Ceiling(viewStart/step)*step;for(int i=0;i<=tickCount+1;i++){double tick=firstTick+i*step;if(tick>viewEnd)break;float tickX=ToX(tick);using(Pen tickPen=new Pen(Color.FromArgb(195,205,219)))g.DrawLine(tickPen,tickX,35,tickX,39);string label=FormatLabel(tick);SizeF labelSize=g.MeasureString(label,Font);float labelX=Math.Max(2,Math.Min(Width-labelSize.Width-2,tickX-labelSize.Width/2));if(labelX>lastLabelEnd+8){using(SolidBrush textBrush=new SolidBrush(Color.FromArgb(99,115,135)))g.DrawString(label,Font,textBrush,labelX,59);lastLabelEnd=labelX+labelSize.Width;}}
 // Handles are placed by HandleX, so they stay on the track and grabbable even when their times
 // lie outside the view. The lighter color marks that case.
 var handles=new[]{new{Time=rangeStart,Start=true},new{Time=rangeEnd,Start=false}};foreach(var handle in handles){float handleX=HandleX(handle.Time,handle.Start);bool outside=handle.Time<viewStart||handle.Time>viewEnd;using(SolidBrush handleBrush=new SolidBrush(!Enabled?Color.Gray:outside?Color.FromArgb(123,164,206):Color.FromArgb(35,104,181)))g.FillPolygon(handleBrush,new[]{new PointF(handleX,36),new PointF(handleX+6,41),new PointF(handleX+6,54),new PointF(handleX-6,54),new PointF(handleX-6,41)});using(Pen grip=new Pen(Color.White,1)){g.DrawLine(grip,handleX-2,43,handleX-2,50);g.DrawLine(grip,handleX+2,43,handleX+2,50);}}
 // Edge arrows show that the selection continues beyond the visible window.
 if(rangeStart<viewStart)DrawOffscreenArrow(g,true,47,Color.FromArgb(34,99,169));if(rangeEnd>viewEnd)DrawOffscreenArrow(g,false,47,Color.FromArgb(34,99,169));
 // A white halo under the line keeps the playhead readable over the selection. When the playhead
 // is outside the view, an arrow on that side is drawn instead.
 if(position>=viewStart&&position<=viewEnd){float playX=ToX(position);using(Pen halo=new Pen(Color.White,4))g.DrawLine(halo,playX,14,playX,36);using(Pen playPen=new Pen(Color.FromArgb(214,86,54),2))g.DrawLine(playPen,playX,14,playX,36);using(SolidBrush playBrush=new SolidBrush(Color.FromArgb(214,86,54))){g.FillPolygon(playBrush,new[]{new PointF(playX-6,8),new PointF(playX+6,8),new PointF(playX,16)});g.FillEllipse(playBrush,playX-3,28,6,6);}}else DrawOffscreenArrow(g,position<viewStart,12,Color.FromArgb(214,86,54));
 if(Focused)ControlPaint.DrawFocusRectangle(g,new Rectangle(2,2,Width-4,Height-4));}
 private void DrawOffscreenArrow(Graphics g,bool left,float y,Color color){float tipX=left?TrackLeft-12:TrackLeft+TrackWidth+12;using(SolidBrush arrowBrush=new SolidBrush(color))g.FillPolygon(arrowBrush,left?new[]{new PointF(tipX,y),new PointF(tipX+7,y-5),new PointF(tipX+7,y+5)}:new[]{new PointF(tipX,y),new PointF(tipX-7,y-5),new PointF(tipX-7,y+5)});}
 /// <summary>
 /// When the whole range lies off one side, both handles are pinned 18 px apart at that edge so
 /// they do not overlap. Otherwise each handle is clamped to the track ends.
 /// </summary>
 private float HandleX(double time,bool start){if(rangeEnd<viewStart)return TrackLeft+(start?0:18);if(rangeStart>viewEnd)return TrackLeft+TrackWidth-(start?18:0);return Math.Max(TrackLeft,Math.Min(TrackLeft+TrackWidth,ToX(time)));}
 private bool IsNearHandle(double time,int x,bool start){return Math.Abs(x-HandleX(time,start))<=10;}
 /// <summary>
 /// A middle-button press or Shift starts mode 4, panning. A press in the 36..58 band within 10 px
 /// of a handle starts mode 1 (start handle) or 2 (end handle), with ties going to the start
 /// handle. Any other press starts mode 3, the playhead. Capturing the mouse keeps moves outside
 /// the control in the drag.
 /// </summary>
 protected override void OnMouseDown(MouseEventArgs e){base.OnMouseDown(e);if(!Enabled||duration<=0||e.Button!=MouseButtons.Left&&e.Button!=MouseButtons.Middle)return;Focus();if(e.Button==MouseButtons.Middle||(ModifierKeys&Keys.Shift)!=0){dragMode=4;dragOriginX=e.X;dragViewStart=viewStart;dragViewEnd=viewEnd;} else{bool inHandleBand=e.Y>=36&&e.Y<=58;float startDistance=Math.Abs(e.X-HandleX(rangeStart,true)),endDistance=Math.Abs(e.X-HandleX(rangeEnd,false));dragMode=inHandleBand&&Math.Min(startDistance,endDistance)<=10?(startDistance<=endDistance?1:2):3;}Capture=true;if(dragMode!=4)DragTo(e.X);}
 /// <summary>
 /// Panning is measured from the press point and the window at press time, so dragging right moves
 /// the window earlier. Handles stay minSpan apart: with duration 100, minSpan is 1e-7, so the
 /// start can reach at most rangeEnd-1e-7.
 /// </summary>
 private void DragTo(int x){if(dragMode==4){double shift=(x-dragOriginX)/TrackWidth*(dragViewEnd-dragViewStart);SetWindow(dragViewStart-shift,dragViewEnd-shift);return;}double time=ToTime(x),minSpan=Math.Max(1e-12,duration*1e-9);if(dragMode==1)SetRange(Math.Min(time,rangeEnd-minSpan),rangeEnd);else if(dragMode==2)SetRange(rangeStart,Math.Max(time,rangeStart+minSpan));else if(dragMode==3)SetPosition(time);}
 /// <summary>
 /// The cursor follows the same tests OnMouseDown uses to choose a drag mode.
 /// </summary>
 protected override void OnMouseMove(MouseEventArgs e){base.OnMouseMove(e);if(dragMode!=0){DragTo(e.X);return;}Cursor=(ModifierKeys&Keys.Shift)!=0?Cursors.SizeAll:(e.Y>=36&&e.Y<=58&&(IsNearHandle(rangeStart,e.X,true)||IsNearHandle(rangeEnd,e.X,false))?Cursors.SizeWE:Cursors.Hand);}
 /// <summary>
 /// The final DragTo applies the release point before dragMode is cleared. Only playhead drags
 /// report the position.
 /// </summary>
 protected override void OnMouseUp(MouseEventArgs e){base.OnMouseUp(e);if(dragMode==0)return;DragTo(e.X);bool committed=dragMode==3;dragMode=0;Capture=false;if(committed&&positionCommitted!=null)positionCommitted(position);}
 /// <summary>
 /// Wheel up halves the span around the time under the cursor; wheel down doubles it.
 /// </summary>
 protected override void OnMouseWheel(MouseEventArgs e){base.OnMouseWheel(e);Zoom(e.Delta>0?.5:2,ToTime(e.X));}
 /// <summary>
 /// When capture is lost without a mouse-up, the drag ends without committing a position.
 /// </summary>
 protected override void OnMouseCaptureChanged(EventArgs e){base.OnMouseCaptureChanged(e);if(!Capture)dragMode=0;}
 /// <summary>
 /// Without this, arrow keys, Home and End would move focus instead of reaching OnKeyDown.
 /// </summary>
 protected override bool IsInputKey(Keys keyData){switch(keyData){case Keys.Left:case Keys.Right:case Keys.Home:case Keys.End:return true;default:return base.IsInputKey(keyData);}}
 /// <summary>
 /// Arrow keys, Home and End step the integer Value, not the playhead. Plus or PageUp zooms in, and
 /// Minus or PageDown zooms out, around the window center.
 /// </summary>
 protected override void OnKeyDown(KeyEventArgs e){base.OnKeyDown(e);if(e.KeyCode==Keys.Left)Value--;else if(e.KeyCode==Keys.Right)Value++;else if(e.KeyCode==Keys.Home)Value=0;else if(e.KeyCode==Keys.End)Value=Maximum;else if(e.KeyCode==Keys.Add||e.KeyCode==Keys.Oemplus||e.KeyCode==Keys.Prior)Zoom(.5,(viewStart+viewEnd)/2);else if(e.KeyCode==Keys.Subtract||e.KeyCode==Keys.OemMinus||e.KeyCode==Keys.Next)Zoom(2,(viewStart+viewEnd)/2);else return;e.Handled=true;}
 /// <summary>
 /// The interval is kept only if it is positive, finite and small enough that duration/interval
 /// fits in a long, which DrawMarkers casts to. A null array becomes empty. LowerBound's binary
 /// search needs the times in ascending order.
 /// </summary>
 internal void SetRecordedTimes(double interval,double[] times){recordInterval=interval>0&&!double.IsInfinity(interval)&&duration/interval<9.223372036854776E+18?interval:0;recordedTimes=times??new double[0];Invalidate();}
 /// <summary>
 /// Returns the first index whose value is not below time, or not at or below time when afterEqual
 /// is true. For [1,2,2,3] and time 2, that is 1, or 3 with afterEqual.
 /// </summary>
 private int LowerBound(double time,bool afterEqual){int low=0,high=recordedTimes.Length;while(low<high){int mid=low+(high-low)/2;if(recordedTimes[mid]<time||(afterEqual&&recordedTimes[mid]==time))low=mid+1;else high=mid;}return low;}
 /// <summary>
 /// The tolerance scales with both the interval and the duration. The search starts at
 /// time-tolerance, so the first candidate is the nearest recorded time at or above that bound.
 /// </summary>
 internal bool IsRecorded(double time){double tolerance=Math.Max(recordInterval*1e-7,duration*1e-10);int index=LowerBound(time-tolerance,false);return index<recordedTimes.Length&&Math.Abs(recordedTimes[index]-time)<=tolerance;}
 /// <summary>
 /// Grid points at multiples of recordInterval inside the view are thinned to at most maxMarkers+1
 /// evenly spread points. With a 400 px track, maxMarkers is 57. Points that are already recorded
 /// are skipped, and recorded times are then drawn on top, thinned the same way. lastIndex comes
 /// from an afterEqual search, so a time exactly at viewEnd is included.
 /// </summary>
 private void DrawMarkers(Graphics g){markers.Clear();int maxMarkers=Math.Max(16,Math.Min(250,(int)TrackWidth/7));if(recordInterval>0){long first=Math.Max(0,(long)Math.Ceiling(viewStart/recordInterval)),last=(long)Math.Floor(viewEnd/recordInterval);int steps=(int)Math.Min(maxMarkers,Math.Max(0,last-first));if(last>=first)for(int i=0;i<=steps;i++){double time=(first+(steps==0?0:(long)Math.Round(i*(double)(last-first)/steps)))*recordInterval;if(!IsRecorded(time))DrawMarker(g,time,false);}}int firstIndex=LowerBound(viewStart,false),lastIndex=LowerBound(viewEnd,true)-1,recordedSteps=Math.Min(maxMarkers,Math.Max(0,lastIndex-firstIndex));if(lastIndex>=firstIndex)for(int i=0;i<=recordedSteps;i++){int index=firstIndex+(recordedSteps==0?0:(int)Math.Round(i*(double)(lastIndex-firstIndex)/recordedSteps));DrawMarker(g,recordedTimes[index],true);}}
 /// <summary>
 /// Recorded markers are larger and green. Each drawn marker is also appended to markers, so the
 /// list matches the screen.
 /// </summary>
 private void DrawMarker(Graphics g,double time,bool recorded){float markerX=ToX(time),radius=recorded?4:2.5f;using(SolidBrush markerBrush=new SolidBrush(recorded?Color.FromArgb(19,139,111):Color.FromArgb(145,162,183)))g.FillEllipse(markerBrush,markerX-radius,31-radius,radius*2,radius*2);using(Pen outline=new Pen(Color.White,recorded?1.2f:.7f))g.DrawEllipse(outline,markerX-radius,31-radius,radius*2,radius*2);markers.Add(new RecordedMarker(){Time=time,Recorded=recorded});}
 /// <summary>
 /// One drawn marker: its time and whether it came from the recorded times or the expected grid.
 /// </summary>
 internal struct RecordedMarker{public double Time;public bool Recorded;}}}
