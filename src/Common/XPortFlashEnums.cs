/*
 * Enumerations for the XPort flash protocol: job kinds, configuration areas and version kinds.
 */
namespace Melvitia.CommunicationLibraryCommon.Protocols.XPortFlashProtocol;

public enum Job { Read, Write, Reset }

public enum AreaEnum { Invalid, Server, Channel1, Channel2, Security }

public enum VersionEnum { Device, XPort, XPortAR }
