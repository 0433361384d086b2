using System.Runtime.CompilerServices;

// The editor's data model (TestTypeDataModel) is internal; its headless jobs are tested from Editor.Tests.
[assembly: InternalsVisibleTo("Editor.Tests")]
