/*
 * Holds one stream's simulated results: named values looked up case-insensitively, a
 * size-to-passing curve and component grades. Unset values read as NaN, and the formatting helpers
 * turn NaN into "Unavailable". GetDx and GetPassingPercent interpolate linearly along the curve in
 * opposite directions. Recoveries compare this stream with another one resolved through the
 * FindReference callback. Each stream also owns a render cache that ReleaseRenderCache disposes.
 */
using System; using System.Collections.Generic; using System.Drawing; using System.Linq; using FENTEVIK.Player.Rendering;
namespace SelsaTixWarp
{ public sealed class StreamWarp { internal FENTEVIK.Player.Rendering.ReplayFlyoutCache RenderCache; public int FrameRevision { get; set; }
 public void ReleaseRenderCache(){ if(RenderCache!=null){RenderCache.Dispose();RenderCache=null;}}
public string Id => StreamGuid; public string BalanceOverlayText{get;set;} public string StreamGuid{get;set;} public int FlowsheetStreamId{get;set;} public string StreamDisplayName{get;set;}
public int StreamAutoID => FlowsheetStreamId; public Func<string,StreamWarp> FindReference{get;set;}
public readonly Dictionary<string,double> Values=new Dictionary<string,double>(StringComparer.OrdinalIgnoreCase);
/// <summary>
/// Keys are particle sizes in ascending order, and values are cumulative passing fractions from 0
/// to 1.
/// </summary>
public readonly SortedDictionary<double,double> Passing=new SortedDictionary<double,double>();
public readonly Dictionary<string,double> Grades=new Dictionary<string,double>(StringComparer.OrdinalIgnoreCase);
public double Read(string name){ return Values.TryGetValue(name,out var v)?v:double.NaN; }
public double GlobalTPHSimulated=>Read("SolidAndWaterTPH"); public double SolidTPHSimulated=>Read("SolidTPH"); public double WaterM3HSimulated=>Read("WaterFlowrate_m3ph"); public double VolumetricFlowSimulated=>Read("VolumetricFlowrate");
public double SolidsPctSimulated=>Read("Solid%"); public double SolidSGSimulated=>Read("SolidSG"); public double PulpSGSimulated=>Read("PulpSG"); public double SolidVolumetricFractionSimulated=>Read("SolidVolumetricFraction");
public double P80Simulated=>Read("P80"); public double Passing1mmSimulated=>Read("-1mm");
/// <summary>
/// Grades are stored as fractions and shown as percentages, one per line in dictionary order;
/// without labels only the numbers appear.
/// </summary>
public string GetComponentGradesText(bool label,int? decimals)=>string.Join("\n",Grades.Keys.Select(k=>label?GetComponentGradeText(k,decimals):Format(Grades[k]*100,decimals)+"%"));
public string GetComponentGradeText(string name,int? decimals)=>name+": "+(Grades.TryGetValue(name,out var v)?Format(v*100,decimals)+"%":"Unavailable");
static string Format(double value,int? decimals)=>double.IsNaN(value)?"Unavailable":SelsaTix.GraphLib.StreamFlyoutConfig.FormatNumber(value,decimals);
public string GetComponentGradeLabel(string name)=>name;
public IEnumerable<string> GetComponentGradeComponentNames()=>Grades.Keys;
/// <summary>
/// Walks the curve from the largest size downward to the first segment whose fractions bracket the
/// target, then interpolates the size. With (2, 0.9) and (1, 0.7), 80% gives 2 + (0.8 - 0.9) × (1 -
/// 2) / (0.7 - 0.9) = 1.5. A flat segment returns its smaller size. An unbracketed 80 falls back to
/// P80.
/// </summary>
public double GetDx(double percent){var points=Passing.Reverse().ToArray();double y=percent/100.0;for(int i=1;i<points.Length;i++){double y0=points[i-1].Value,y1=points[i].Value;if((y0>=y&&y>=y1)||(y1>=y&&y>=y0)){if(Math.Abs(y1-y0)<1e-12)return points[i].Key;return points[i-1].Key+(y-y0)*(points[i].Key-points[i-1].Key)/(y1-y0);}}return percent==80?P80Simulated:double.NaN;}
/// <summary>
/// Sizes below the first point return its fraction, and sizes above the last point return the last
/// fraction. With (1, 0.7) and (2, 0.9), a size of 1.5 gives (0.7 + 0.5 × 0.2 / 1) × 100 = 80.
/// </summary>
public double GetPassingPercent(double size)
{var p=Passing.ToArray();if(p.Length==0)return double.NaN;if(size<=p[0].Key)return p[0].Value*100;
for(int i=1;i<p.Length;i++){if(size<=p[i].Key)return(p[i-1].Value+(size-p[i-1].Key)*(p[i].Value-p[i-1].Value)/(p[i].Key-p[i-1].Key))*100;}return p[p.Length-1].Value*100;}
StreamWarp Reference(string id)=>FindReference?.Invoke(id);
/// <summary>
/// Falls back to the id itself when the reference is unresolved or has no display name.
/// </summary>
public string GetReferenceStreamLabel(string id)=>Reference(id)?.StreamDisplayName ?? id;
/// <summary>
/// The ratio of solid flows: 30 TPH against a reference of 120 gives 25. A reference flow that is
/// zero, negative or NaN yields NaN.
/// </summary>
public double GetMassRecoveryPercent(string id){var r=Reference(id);return r!=null&&r.SolidTPHSimulated>0?SolidTPHSimulated/r.SolidTPHSimulated*100:double.NaN;}
/// <summary>
/// Compares metal flow (solid TPH × grade) with the reference stream's metal flow. The result is
/// NaN when either stream lacks the component or the reference metal flow is not positive.
/// </summary>
public double GetMetallurgicalRecoveryPercent(string id,string component){var r=Reference(id);if(r==null||!Grades.TryGetValue(component,out var g)||!r.Grades.TryGetValue(component,out var rg)||r.SolidTPHSimulated*rg<=0)return double.NaN;return SolidTPHSimulated*g/(r.SolidTPHSimulated*rg)*100;}}
}
