// Stand-in for the maker's TableName and SimpleTableRepo libraries (not to be had):
// TableController.FilesMarksAndSignatories.cs imports their namespaces and takes nothing from them. An empty
// namespace does not cross to another assembly, so src/AmsServer.csproj compiles this file too.
namespace TableName { }
namespace SimpleTableRepo { }
