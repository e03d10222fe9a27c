/*
 * Typed wrappers over CollectionBase hold the graph library's Bezier handles, connections,
 * connectors and shapes. Each class keeps its items in the base InnerList and adds typed Add,
 * Remove, Insert and indexer members. Indexers cast with as, so an item of another type reads back
 * as null rather than throwing. Only the Bezier handle list refers back to an owner, its Curve,
 * which the parameterless constructor leaves null.
 */
using System; using System.Drawing; namespace SelsaTix.GraphLib
{public class BezierHandleCollection:System.Collections.CollectionBase{protected BezierPainter mCurve; public BezierPainter Curve{get{return mCurve;}set{mCurve=value;}}
#region Constructors
public BezierHandleCollection(BezierPainter curve){mCurve=curve;}
#endregion
#region Default Constructor
public BezierHandleCollection(){}
#endregion
#region Overloaded Constructor
/// <summary>
/// Each element must be a boxed PointF, or the unboxing cast throws; every point becomes a new
/// handle appended in list order.
/// </summary>
public BezierHandleCollection(System.Collections.ArrayList list){{for(int i=0;i<list.Count;i++){BezierHandle bezierHandle=new BezierHandle((PointF)list[i]);Add(bezierHandle);}}}
#endregion
#region Remove
public void Remove(BezierHandle handle){InnerList.Remove(handle);}
#endregion
#region Add
public int Add(BezierHandle handle){return InnerList.Add(handle);}
#endregion
#region Insert
public void Insert(int index, BezierHandle handle){InnerList.Insert(index, handle);}
#endregion
#region Indexer
public BezierHandle this[int index]{get{return	InnerList[index] as BezierHandle;}}
#endregion
}
#region Connection Collection class
/// <summary>
/// Contains returns false for null or for any object that is not a Connection, without searching
/// the list.
/// </summary>
[Serializable]public class ConnectionCollection:System.Collections.CollectionBase{public ConnectionCollection(){}public Connection this[int index]{get{return InnerList[index] as Connection;}}
public int Add(Connection connection){return InnerList.Add(connection);}
public bool Contains(object connection){return connection is Connection?InnerList.Contains(connection):false;}
public void Remove(Connection connection){InnerList.Remove(connection);}}
#endregion
#region ConnectorCollection class
[Serializable]public class ConnectorCollection:System.Collections.CollectionBase{public ConnectorCollection(){}public int Add(Connector connector){return InnerList.Add(connector);}
/// <summary>
/// Appends every item of the given collection in its order; this collection's existing items stay
/// ahead of them.
/// </summary>
public void AddRange(ConnectorCollection collection){InnerList.AddRange(collection);}
/// <summary>
/// Assigning null is silently ignored, so a slot can never be cleared through this setter.
/// </summary>
public Connector this[int index]{get{return InnerList[index] as Connector;}set{if(value==null)return;InnerList[index]=value;}}
/// <summary>
/// Linear search that returns the first connector whose Text equals name under case-sensitive
/// ordinal comparison, or null when none matches.
/// </summary>
public Connector this[string name]{get{for(int i=0;i<this.InnerList.Count;i++){if((InnerList[i] as Connector).Text==name)return InnerList[i] as Connector;}return null;}}}
#endregion
#region ShapeCollection class
/// <summary>
/// Clone yields a shallow ArrayList copy, so the copy shares its Shape objects with this
/// collection.
/// </summary>
[Serializable]public class ShapeCollection:System.Collections.CollectionBase{public ShapeCollection(){}public object Clone(){return InnerList.Clone();}
public int Add(Shape shape){return InnerList.Add(shape);}
/// <summary>
/// Unlike the other indexers, an out-of-range index such as -1 or Count returns null instead of
/// throwing.
/// </summary>
public Shape this[int index]{get{if(index>-1&&index<this.InnerList.Count)return InnerList[index] as Shape;return null;}}
public bool Contains(object shape){return shape is Shape?InnerList.Contains(shape):false;}
public void Remove(Shape shape){InnerList.Remove(shape);}}
#endregion
}
