// Stand-in for iText (not served here): Program.cs names these namespaces in its usings and calls nothing in them.
namespace iText.Kernel.Pdf { }
namespace iText.Layout { }
namespace iText.Layout.Element { }
