namespace SelsaTixWarp { public sealed class PortWarp { public string Name{get;set;} public string Direction{get;set;} public int ConnectorLocation{get;set;} public int PortNumber{get;set;} } }
