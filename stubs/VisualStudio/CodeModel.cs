// Stands in for Visual Studio 2005; no part of the add-in. The code model of a C# file, as
// FileCodeModel gives it, read with Roslyn.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EnvDTE;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace VisualStudio
{
  /// <summary>
  /// Only namespaces, classes and methods become elements here. Visual Studio's code model also
  /// lists other members, such as fields and properties.
  /// </summary>
  public static class CodeModel
  {
    // Type names as CodeTypeRef.AsFullName gives them: System.Int32, not int.
    private static readonly SymbolDisplayFormat FullName = new SymbolDisplayFormat(
      typeQualificationStyle: SymbolDisplayTypeQualificationStyle.NameAndContainingTypesAndNamespaces,
      genericsOptions: SymbolDisplayGenericsOptions.IncludeTypeParameters);

    private static readonly MetadataReference[] References = new[]
    {
      typeof(object), typeof(Uri), typeof(System.Web.UI.Page), typeof(AlnoVan.PageMethods.PageMethodAttribute)
    }.Select(t => (MetadataReference) MetadataReference.CreateFromFile(t.Assembly.Location)).ToArray();

    public static object Create(string path)
    {
      SyntaxTree tree = CSharpSyntaxTree.ParseText(File.ReadAllText(path), path: path);
      SemanticModel model = CSharpCompilation.Create("CodeModel", new[] { tree }, References).GetSemanticModel(tree);

      return Com.Wrap(new Members { ["CodeElements"] = Elements(tree.GetCompilationUnitRoot().Members, model) }, typeof(FileCodeModel));
    }

    private static object Elements(IEnumerable<MemberDeclarationSyntax> members, SemanticModel model)
    {
      List<object> elements = new List<object>();

      foreach (MemberDeclarationSyntax member in members)
      {
        NamespaceDeclarationSyntax ns = member as NamespaceDeclarationSyntax;
        ClassDeclarationSyntax type = member as ClassDeclarationSyntax;
        MethodDeclarationSyntax method = member as MethodDeclarationSyntax;

        if (ns != null)
          elements.Add(Com.Wrap(new Members
          {
            ["Kind"] = vsCMElement.vsCMElementNamespace,
            ["Name"] = ns.Name.ToString(),
            ["Members"] = Elements(ns.Members, model)
          }, typeof(CodeNamespace), typeof(CodeElement)));
        else if (type != null)
          elements.Add(Com.Wrap(new Members
          {
            ["Kind"] = vsCMElement.vsCMElementClass,
            ["Name"] = type.Identifier.Text,
            ["DocComment"] = DocComment(type),
            ["Members"] = Elements(type.Members, model)
          }, typeof(CodeClass), typeof(CodeElement)));
        else if (method != null)
          elements.Add(Com.Wrap(new Members
          {
            ["Kind"] = vsCMElement.vsCMElementFunction,
            ["Name"] = method.Identifier.Text,
            ["DocComment"] = DocComment(method),
            ["Attributes"] = Attributes(method.AttributeLists, model),
            ["Parameters"] = Com.List(method.ParameterList.Parameters.Select(p => Com.Wrap(new Members
            {
              ["Kind"] = vsCMElement.vsCMElementParameter,
              ["Name"] = p.Identifier.Text,
              ["Type"] = TypeRef(model.GetDeclaredSymbol(p).Type),
              ["Attributes"] = Attributes(p.AttributeLists, model)
            }, typeof(CodeParameter), typeof(CodeElement))).ToList(), typeof(CodeElements))
          }, typeof(CodeFunction), typeof(CodeElement)));
      }

      return Com.List(elements, typeof(CodeElements));
    }

    /// <summary>
    /// Name as written; FullName of the attribute's class; Value the arguments' source text.
    /// </summary>
    private static object Attributes(SyntaxList<AttributeListSyntax> lists, SemanticModel model)
    {
      return Com.List(lists.SelectMany(l => l.Attributes).Select(a => Com.Wrap(new Members
      {
        ["Kind"] = vsCMElement.vsCMElementAttribute,
        ["Name"] = a.Name.ToString(),
        ["FullName"] = model.GetSymbolInfo(a).Symbol?.ContainingType.ToDisplayString(FullName) ?? a.Name.ToString(),
        ["Value"] = a.ArgumentList == null ? string.Empty : string.Join(", ", a.ArgumentList.Arguments.Select(arg => arg.ToString()))
      }, typeof(CodeAttribute), typeof(CodeElement))).ToList(), typeof(CodeElements));
    }

    private static object TypeRef(ITypeSymbol type)
    {
      IArrayTypeSymbol array = type as IArrayTypeSymbol;

      return Com.Wrap(new Members
      {
        ["TypeKind"] = array != null ? vsCMTypeRef.vsCMTypeRefArray : vsCMTypeRef.vsCMTypeRefCodeType,
        ["AsFullName"] = type.ToDisplayString(FullName),
        ["ElementType"] = array != null ? TypeRef(array.ElementType) : null,
        ["Rank"] = array != null ? array.Rank : 0
      }, typeof(CodeTypeRef));
    }

    /// <summary>
    /// The /// lines as DocComment gives them: inside &lt;doc&gt;...&lt;/doc&gt;, or empty.
    /// </summary>
    private static string DocComment(SyntaxNode node)
    {
      string[] lines = node.GetLeadingTrivia()
        .Where(t => t.IsKind(SyntaxKind.SingleLineDocumentationCommentTrivia))
        .SelectMany(t => t.ToFullString().Split('\n'))
        .Select(l => l.Trim()).Where(l => l.StartsWith("///"))
        .Select(l => l.Substring(3).Trim()).ToArray();

      return lines.Length == 0 ? string.Empty : "<doc>\r\n" + string.Join("\r\n", lines) + "\r\n</doc>";
    }
  }
}
