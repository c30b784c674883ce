/*
 * Turns an XML description of pages and their methods into a CodeDom compile unit of static helper
 * classes that build URLs, query strings and postback scripts for those pages. CreateCompileUnit
 * gets the base namespace and base URL from its parameter string or the document's Settings
 * element, hands each Page element to ProcessPage, and then adds the shared PageMethodsSettings
 * class. ProcessPage makes a namespace and class for each page, holding its url constants, and
 * passes each Method element to ProcessMethod. ProcessMethod reads the method's attributes and
 * calls PrepareMethod four times to emit the Get, Post, GetPostData and Raw variants. Page
 * namespaces are built by extending the base namespace, where PageMethodsSettings is placed, so
 * generated code can reach that class by its short name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Xml;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Globalization;
using System.IO;
using System.Web.UI;

namespace AlnoVan.PageMethods
{
    internal class CodeGenerator
    {
        /// <summary>
        /// Used both to declare the settings class in AddConstsAndVersion and to reference it,
        /// unqualified, from every generated method, so the two must stay the same.
        /// </summary>
        private const string CLASS_PageMethodsSettings = "PageMethodsSettings";

        #region Methods

        /// <summary>
        /// Each page method is emitted once per value here; PrepareMethod switches on it to choose
        /// the parameters, the engine call and the return expression.
        /// </summary>
        private enum MethodType { Get, Post, GetPostData, Raw }

        /// <summary>
        /// Shared CodeDom objects built once in the static constructor and reused across every
        /// generated type and method.
        /// </summary>
        private static readonly CodeAttributeDeclaration _DebuggerNonUserCodeAttribute;

        private static readonly CodeAttributeDeclaration _GeneratedCodeAttribute;

        private static readonly CodeMethodReferenceExpression _StringIsNullOrEmpty;
        private static readonly CodeMethodReferenceExpression _StringConcat;
        private static readonly CodeMethodReferenceExpression _StringFormat;

        static CodeGenerator()
        {
            // Marks each generated method so debuggers step over it as non-user code.
            _DebuggerNonUserCodeAttribute = new CodeAttributeDeclaration(typeof(DebuggerNonUserCodeAttribute).FullName);

            // The generated-code marker records the tool name constant and the version of the
            // assembly running this generator.
            _GeneratedCodeAttribute = new CodeAttributeDeclaration(
                typeof(GeneratedCodeAttribute).FullName,
                new CodeAttributeArgument(new CodePrimitiveExpression(Constants.CUSTOMTOOL_PageMethodsGenerator)),
                new CodeAttributeArgument(new CodePrimitiveExpression(Assembly.GetExecutingAssembly().GetName().Version.ToString())));

            _StringIsNullOrEmpty = new CodeMethodReferenceExpression(new CodeTypeReferenceExpression(typeof(string)), "IsNullOrEmpty");
            _StringConcat = new CodeMethodReferenceExpression(new CodeTypeReferenceExpression(typeof(string)), "Concat");
            _StringFormat = new CodeMethodReferenceExpression(new CodeTypeReferenceExpression(typeof(string)), "Format");
        }

        /// <summary>
        /// The parameters string has the form "namespace|baseUrl". For example "Site" gives
        /// namespace "Site" and a null base URL, which is then read from the Settings element.
        /// "Site|" gives an empty base URL, which is not null, so Settings is not consulted for it.
        /// </summary>
        internal static CodeCompileUnit CreateCompileUnit(XmlDocument doc, String parameters)
        {
            string nameSpace;
            string baseUrl;
            if (string.IsNullOrEmpty(parameters))
            {
                nameSpace = null;
                baseUrl = null;
            }
            else
            {
                var t = parameters.Split(new[] { '|' });
                nameSpace = t[0];
                if (t.Length > 1)
                    baseUrl = t[1];
                else baseUrl = null;
            }

            // XmlElement.GetAttribute returns an empty string for a missing attribute, so a value
            // taken from Settings is never null. If there is no Settings element, the values stay
            // null.
            if (nameSpace == null || baseUrl == null)
            {
                var settingsEl = (XmlElement)doc.SelectSingleNode("/*/Settings");
                if (settingsEl != null)
                {
                    if (nameSpace == null)
                        nameSpace = settingsEl.GetAttribute("baseNamespace");

                    if (baseUrl == null)
                        baseUrl = settingsEl.GetAttribute("baseUrl");
                }
            }

            CodeCompileUnit buildUnit = new CodeCompileUnit();
            // The compile unit UserData keys AllowLateBound and RequireVariableDeclaration are
            // read by the Visual Basic code provider for its Option Strict and Option Explicit
            // settings.
            buildUnit.UserData.Add("AllowLateBound", false);
            buildUnit.UserData.Add("RequireVariableDeclaration", true);

            foreach (XmlElement page in doc.DocumentElement.SelectNodes("Page"))
                ProcessPage(page, nameSpace, buildUnit);

            // With no Page elements no namespace exists, and the settings class is not emitted.
            if (buildUnit.Namespaces.Count > 0)
                AddConstsAndVersion(nameSpace, buildUnit, baseUrl);

            return buildUnit;
        }

        /// <summary>
        /// Places PageMethodsSettings in the namespace named baseNamespace. It reuses the first
        /// such namespace that a page has already created, which happens for pages whose url has no
        /// folder segments, and otherwise appends a new one.
        /// </summary>
        private static void AddConstsAndVersion(string baseNamespace, CodeCompileUnit buildUnit, string baseUrl)
        {
            CodeNamespace baseNs = null;
            CodeMemberField baseUrlField;
            CodeTypeDeclaration settingsType;

            foreach (CodeNamespace ns in buildUnit.Namespaces)
                if (ns.Name == baseNamespace)
                {
                    baseNs = ns;
                    break;
                }

            if (baseNs == null)
            {
                baseNs = new CodeNamespace(baseNamespace);
                buildUnit.Namespaces.Add(baseNs);
            }

            baseNs.Comments.Add(new CodeCommentStatement(String.Empty));
            baseNs.Comments.Add(new CodeCommentStatement(String.Format("This source code was auto-generated by PageMethods version {0}", Assembly.GetExecutingAssembly().GetName().Version.ToString())));
            baseNs.Comments.Add(new CodeCommentStatement(String.Empty));

            // PageMethodsSettings class

            settingsType = new CodeTypeDeclaration(CLASS_PageMethodsSettings);
            settingsType.Attributes = MemberAttributes.Static | MemberAttributes.Public;
            settingsType.CustomAttributes.Add(_GeneratedCodeAttribute);

            CodeConstructor constructor = new CodeConstructor();
            constructor.Attributes = MemberAttributes.Private;
            settingsType.Members.Add(constructor);

            // Trailing slashes are trimmed so that appending PageUrl, which starts with its own
            // slash, gives a single one. For example "/app/" becomes "/app", and "/app" +
            // "/Users.aspx" gives "/app/Users.aspx".
            if (baseUrl != null)
                baseUrl = baseUrl.TrimEnd(new[] { '/' });

            baseUrlField = new CodeMemberField(typeof(string), "BaseUrl");
            // Clears the default access and scope bits before setting Public and Static, so the
            // flags do not combine with the defaults.
            baseUrlField.Attributes = (baseUrlField.Attributes
                & ~MemberAttributes.AccessMask & ~MemberAttributes.ScopeMask)
                | MemberAttributes.Public | MemberAttributes.Static;
            // A null baseUrl yields a field initialised to null. Generated methods test it with
            // string.IsNullOrEmpty, so null and empty behave the same at run time.
            baseUrlField.InitExpression = new CodePrimitiveExpression(baseUrl);
            settingsType.Members.Add(baseUrlField);

            baseNs.Types.Add(settingsType);
        }

        /// <summary>
        /// Builds one generated static method returning string. Here method.Name is still the
        /// unsuffixed name, because ProcessMethod appends the variant suffix after this returns, so
        /// the engine call gets the plain method name.
        /// </summary>
        private static CodeMemberMethod PrepareMethod(XmlElement pageMethod, String typeName, bool defaultMethod, String urlFormat, MethodType methodType)
        {
            string doc;
            CodeMemberMethod method = new CodeMemberMethod();
            method.Name = pageMethod.GetAttribute("name");
            method.ReturnType = new CodeTypeReference(typeof(String));
            method.Attributes = MemberAttributes.Static | MemberAttributes.Public;
            method.CustomAttributes.Add(_DebuggerNonUserCodeAttribute);

            doc = pageMethod.GetAttribute("docComment");
            if (!string.IsNullOrEmpty(doc))
                method.Comments.Add(new CodeCommentStatement(doc, true));

            // Parameters

            foreach (XmlElement parameter in pageMethod.SelectNodes("Parameters/Parameter"))
            {
                CodeTypeReference type;
                var arrayRank = parameter.GetAttribute("arrayRank");
                if (!string.IsNullOrEmpty(arrayRank))
                    type = new CodeTypeReference(new CodeTypeReference(parameter.GetAttribute("type"), CodeTypeReferenceOptions.GlobalReference), int.Parse(arrayRank));
                else type = new CodeTypeReference(parameter.GetAttribute("type"), CodeTypeReferenceOptions.GlobalReference);
                method.Parameters.Add(new CodeParameterDeclarationExpression(type, parameter.GetAttribute("name")));
            }

            // Control parameter

            if (methodType == MethodType.Post)
            {
                // Only Post methods need a control, to reach its Page for script registration. It
                // is appended after the declared parameters.
                method.Parameters.Add(new CodeParameterDeclarationExpression(typeof(Control), "pm_Control"));
            }

            // Transform to query string

            CodeVariableReferenceExpression urlVariable = null;
            
            var fBaseUrl = new CodeFieldReferenceExpression(new CodeTypeReferenceExpression(CLASS_PageMethodsSettings), "BaseUrl");
            // Refers to the pm_Control argument, so it is valid only in Post methods. PageUrl and
            // TildePageUrl are the constants ProcessPage adds to the class being generated, named
            // by typeName.
            var controlPage = new CodePropertyReferenceExpression(new CodeArgumentReferenceExpression("pm_Control"), "Page");
            var pageUrl = new CodeFieldReferenceExpression(new CodeTypeReferenceExpression(typeName), "PageUrl");
            var tildePageUrl = new CodeFieldReferenceExpression(new CodeTypeReferenceExpression(typeName), "TildePageUrl");

            if (methodType == MethodType.Post)
            {
                method.Statements.Add(
                    new CodeConditionStatement(
                        new CodeBinaryOperatorExpression(
                            new CodeArgumentReferenceExpression("pm_Control"),
                            CodeBinaryOperatorType.IdentityEquality,
                            new CodePrimitiveExpression(null)),
                        new CodeStatement[]
                        {
                            new CodeThrowExceptionStatement(
                                new CodeObjectCreateExpression(
                                    typeof(ArgumentNullException),
                                    new CodePrimitiveExpression("pm_Control")))
                        }));
            }

            CodeTypeReferenceExpression pageMethodsEngine = new CodeTypeReferenceExpression(typeof(PageMethodsEngine));
            List<CodeExpression> queryStringArgs = new List<CodeExpression>();

            CodeMethodReferenceExpression transformMethod;
            // Raw and GetPostData always use the plain query string and ignore any url format. The
            // method name is passed as the first argument only for non-default methods; a default
            // method sends its parameters without a name.
            if (string.IsNullOrEmpty(urlFormat) || methodType == MethodType.Raw || methodType == MethodType.GetPostData)
            {
                transformMethod = new CodeMethodReferenceExpression(pageMethodsEngine, "BuildQueryString");
                if (!defaultMethod)
                    queryStringArgs.Add(new CodePrimitiveExpression(method.Name));
            }
            else
            {
                // In the formatted case the engine returns the URL through the out argument, so
                // the local must be declared and initialised before the call.
                method.Statements.Add(new CodeVariableDeclarationStatement(typeof(String), "url",
                    new CodePropertyReferenceExpression(new CodeTypeReferenceExpression(new CodeTypeReference(typeof(String))), "Empty")));
                urlVariable = new CodeVariableReferenceExpression("url");

                transformMethod = new CodeMethodReferenceExpression(pageMethodsEngine, "BuildQueryStringAndFormattedUrl");
                queryStringArgs.Add(new CodePrimitiveExpression(urlFormat));
                // Unlike the plain branch, the formatted call always passes the method name,
                // whatever defaultMethod is.
                queryStringArgs.Add(new CodePrimitiveExpression(method.Name));
                queryStringArgs.Add(new CodeDirectionExpression(FieldDirection.Out, urlVariable));
            }

            foreach (XmlElement parameter in pageMethod.SelectNodes("Parameters/Parameter"))
            {
                string format = null;
                bool isAnchor = false;
                string paramName, varName;
                string converter = null;

                varName = paramName = parameter.GetAttribute("name");

                foreach (XmlElement att in parameter.SelectNodes("Attributes/Attribute"))
                {
                    // Each attribute is matched by full type name, by short type name compared
                    // case-insensitively, or by the lowercase name without the suffix. For example
                    // "ParamFormatAttribute" and "paramformat" both match. GetAttribute never
                    // returns null here, so ToLower is safe. If an attribute kind appears twice,
                    // the later one wins.
                    var atType = att.GetAttribute("name");

                    if (atType == typeof(ParamFormatAttribute).FullName ||
                        string.Compare(atType, typeof(ParamFormatAttribute).Name, true) == 0 ||
                        atType.ToLower() == "paramformat")
                    {
                        format = GetSingleArgumentAttributeValue(att);
                    }
                    else if (
                        atType == typeof(ParamNameAttribute).FullName ||
                        string.Compare(atType, typeof(ParamNameAttribute).Name, true) == 0 ||
                        atType.ToLower() == "paramname")
                    {
                        // A ParamName renames the key sent in the query, while varName keeps the
                        // declared C# parameter name used to read the value.
                        paramName = GetSingleArgumentAttributeValue(att);
                    }
                    else if (
                        atType == typeof(AnchorAttribute).FullName ||
                        string.Compare(atType, typeof(AnchorAttribute).Name, true) == 0 ||
                        atType.ToLower() == "anchor")
                    {
                        isAnchor = true;
                    }
                    else
                        if (atType == typeof(System.ComponentModel.TypeConverterAttribute).FullName ||
                        string.Compare(atType, typeof(System.ComponentModel.TypeConverterAttribute).Name, true) == 0 ||
                        atType.ToLower() == "typeconverter")
                        {
                            converter = GetSingleArgumentAttributeValue(att);
                        }
                }

                // Every declared parameter becomes one UrlParam argument, in declaration order,
                // after the leading name and format arguments.
                CodeExpression param = new CodeObjectCreateExpression(
                        typeof(UrlParam),
                        new CodePrimitiveExpression(paramName),
                        new CodeVariableReferenceExpression(varName),
                        new CodePrimitiveExpression(format),
                        new CodePrimitiveExpression(isAnchor),
                        new CodePrimitiveExpression(converter));

                queryStringArgs.Add(param);
            }

            // paramData holds the engine's result. Every variant uses it: as the query suffix, as
            // post data, or as the whole return value.
            var transformExpression = new CodeMethodInvokeExpression(transformMethod, queryStringArgs.ToArray());
            method.Statements.Add(
                new CodeVariableDeclarationStatement(typeof(string), "paramData", transformExpression));

            // Additional statements

            if (methodType == MethodType.Post)
            {
                var registerClientScriptBlock = new CodeMethodReferenceExpression(
                    new CodePropertyReferenceExpression(controlPage, "ClientScript"),
                    "RegisterClientScriptBlock");

                var controlType = new CodeMethodInvokeExpression(controlPage, "GetType");

                // uid gives each call its own JavaScript function name and script key, so several
                // post links on one page do not overwrite each other's blocks.
                method.Statements.Add(
                    new CodeVariableDeclarationStatement(
                        typeof(string),
                        "uid",
                        new CodeMethodInvokeExpression(
                            new CodeMethodInvokeExpression(
                                new CodeMethodInvokeExpression(
                                    new CodeTypeReferenceExpression(typeof(Guid)),
                                    "NewGuid"),
                                "ToString",
                                new CodePrimitiveExpression("N")),
                            "Replace",
                            new CodePrimitiveExpression('-'),
                            new CodePrimitiveExpression('_'))));

                method.Statements.Add(
                    new CodeVariableDeclarationStatement(
                        typeof(string),
                        "clientFunction",
                        new CodeMethodInvokeExpression(_StringConcat,
                            new CodePrimitiveExpression("PageMethods_ProcessPost_"),
                            new CodeVariableReferenceExpression("uid"))));

                // The shared ProcessPost script uses a fixed key. ClientScriptManager registers a
                // given type and key pair only once, so repeated calls add it once per page. The
                // false argument means the constant is expected to carry its own script tags.
                method.Statements.Add(
                    new CodeMethodInvokeExpression(registerClientScriptBlock,
                        controlType,
                        new CodePrimitiveExpression("ProcessPost"),
                        new CodeFieldReferenceExpression(new CodeTypeReferenceExpression(typeof(Constants)), "ProcessPostClientScript"),
                        new CodePrimitiveExpression(false)));


                // In the plain case no url local exists yet; declaring it unconditionally in the
                // formatted case would give a duplicate local in the generated code.
                if (urlVariable == null)
                {
                    method.Statements.Add(new CodeVariableDeclarationStatement(typeof(String), "url"));
                    urlVariable = new CodeVariableReferenceExpression("url");
                }

                // With a url format, the formatted url from the engine takes PageUrl's place, less
                // its leading "~".
                CodeExpression postUrl = pageUrl;
                if (!string.IsNullOrEmpty(urlFormat))
                    postUrl = new CodeMethodInvokeExpression(urlVariable, "TrimStart", new CodePrimitiveExpression('~'));

                var appPath = new CodePropertyReferenceExpression(new CodePropertyReferenceExpression(controlPage, "Request"), "ApplicationPath");

                var appPathCondition =
                    new CodeConditionStatement(
                        new CodeBinaryOperatorExpression(
                            appPath,
                            CodeBinaryOperatorType.ValueEquality,
                            new CodePrimitiveExpression("/")),
                        new CodeStatement[]
                        {
                            new CodeAssignStatement(urlVariable, postUrl),
                        },
                        new CodeStatement[]
                        {
                            new CodeAssignStatement(urlVariable, new CodeMethodInvokeExpression(_StringConcat, appPath, postUrl)),
                        });

                // An empty BaseUrl falls back to the request's application path. A root
                // application ("/") uses the url as is, because concatenating would give a doubled
                // slash such as "//Default.aspx"; "/app" gives "/app/Default.aspx".
                method.Statements.Add(
                    new CodeConditionStatement(
                        new CodeMethodInvokeExpression(
                            _StringIsNullOrEmpty,
                            fBaseUrl),
                        new CodeStatement[]
                        {
                            appPathCondition
                        },
                        new CodeStatement[]
                        {
                            new CodeAssignStatement(urlVariable, new CodeMethodInvokeExpression(_StringConcat, fBaseUrl, postUrl))
                        }));

                // The doubled braces are String.Format escapes for literal braces in the emitted
                // JavaScript. The placeholders receive the function name, the resolved post URL
                // and paramData.
                var format = new CodeMethodInvokeExpression(
                                _StringFormat,
                                new CodePropertyReferenceExpression(
                                    new CodeTypeReferenceExpression(typeof(CultureInfo)),
                                    "CurrentCulture"),
                                new CodePrimitiveExpression(
                                    "<script type=\"text/javascript\">\r\n" +
                                    "  function {0}()\r\n" +
                                    "  {{\r\n" +
                                    "    PageMethods_ProcessPost('{1}', '{2}');\r\n" +
                                    "  }}\r\n" +
                                    "</script>"),
                                new CodeArrayCreateExpression(
                                    typeof(Object),
                                    new CodeVariableReferenceExpression("clientFunction"),
                                    urlVariable,
                                    new CodeVariableReferenceExpression("paramData")));

                // Registered under "ProcessPost_" + uid, so each call adds a separate block whose
                // function the returned link invokes.
                method.Statements.Add(
                    new CodeMethodInvokeExpression(registerClientScriptBlock,
                        controlType,
                        new CodeMethodInvokeExpression(_StringConcat,
                            new CodePrimitiveExpression("ProcessPost_"),
                            new CodeVariableReferenceExpression("uid")),
                        format,
                        new CodePrimitiveExpression(false)));
            }

            switch (methodType)
            {
                case MethodType.Post:
                    // The caller receives a "javascript:" link such as
                    // "javascript:PageMethods_ProcessPost_<uid>()", which is usable as an href.
                    method.Statements.Add(new CodeMethodReturnStatement(
                        new CodeMethodInvokeExpression(_StringConcat,
                            new CodePrimitiveExpression("javascript:"),
                            new CodeVariableReferenceExpression("clientFunction"),
                            new CodePrimitiveExpression("()"))));
                    break;

                case MethodType.Get:
                    if (string.IsNullOrEmpty(urlFormat))
                    {
                        // Without BaseUrl the app-relative TildePageUrl is returned, for example
                        // "~/Admin/Users.aspx" + paramData. With BaseUrl the rooted PageUrl is
                        // appended to it instead.
                        method.Statements.Add(new CodeConditionStatement(
                            new CodeMethodInvokeExpression(
                                _StringIsNullOrEmpty, fBaseUrl),
                            new CodeStatement[] {
                                new CodeMethodReturnStatement(
                                    new CodeMethodInvokeExpression(
                                        _StringConcat, tildePageUrl,
                                        new CodeVariableReferenceExpression("paramData"))) },
                            new CodeStatement[] {
                                new CodeMethodReturnStatement(
                                    new CodeMethodInvokeExpression(
                                        _StringConcat, fBaseUrl, pageUrl,
                                        new CodeVariableReferenceExpression("paramData"))) }));
                    }
                    else
                    {
                        // Without BaseUrl the engine's formatted URL is returned unchanged.
                        // Otherwise a leading "~" is dropped when the URL starts with "~/", so
                        // "~/items/5" with BaseUrl "/app" gives "/app/items/5".
                        method.Statements.Add(new CodeConditionStatement(
                            new CodeMethodInvokeExpression(
                                _StringIsNullOrEmpty, fBaseUrl),
                            new CodeStatement[] {
                                new CodeMethodReturnStatement(urlVariable) },
                            new CodeStatement[] {
                                new CodeConditionStatement(
                                    new CodeMethodInvokeExpression(
                                        urlVariable,
                                        "StartsWith", new CodePrimitiveExpression("~/")),
                                    new CodeStatement[] {
                                        new CodeAssignStatement(
                                            urlVariable,
                                            new CodeMethodInvokeExpression(
                                                urlVariable,
                                                "Substring", new CodePrimitiveExpression(1))) }),
                                new CodeMethodReturnStatement(
                                    new CodeMethodInvokeExpression(
                                        _StringConcat, fBaseUrl,
                                        urlVariable)) }));
                    }
                    break;

                case MethodType.GetPostData:
                    // Returns only the encoded parameter data, with no page URL.
                    method.Statements.Add(new CodeMethodReturnStatement(new CodeVariableReferenceExpression("paramData")));
                    break;

                case MethodType.Raw:
                    // Always app-relative and never affected by BaseUrl or a url format.
                    method.Statements.Add(new CodeMethodReturnStatement(
                        new CodeMethodInvokeExpression(_StringConcat, tildePageUrl,
                            new CodeVariableReferenceExpression("paramData"))));
                    break;

                default:
                    // Reached only for values outside the four handled cases.
                    throw new PageMethodsException("Method type not supported: \"" + methodType + "\".");
            }

            return method;
        }

        /// <summary>
        /// Derives the namespace from the page url by appending each non-empty segment that is not
        /// the .aspx or .ashx file. For example base "Site" with "/Admin/Users.aspx" gives
        /// namespace "Site.Admin" and class "Users". Each page gets its own CodeNamespace object,
        /// even when names repeat.
        /// </summary>
        private static void ProcessPage(XmlElement page, String baseNamespace, CodeCompileUnit buildUnit)
        {
            CodeNamespace ns;
            CodeTypeDeclaration typedef;
            CodeMemberField member;
            string baseName, doc;

            XmlNodeList methods = page.SelectNodes("Methods/Method");
            string url = page.GetAttribute("url");

            baseName = baseNamespace;
            foreach (var p in url.Split('/'))
            {
                if (!string.IsNullOrEmpty(p))
                {
                    if (!p.EndsWith(".aspx", StringComparison.CurrentCultureIgnoreCase) &&
                        !p.EndsWith(".ashx", StringComparison.InvariantCultureIgnoreCase))
                        baseName += "." + p;
                }
            }

            var pageName = Path.GetFileNameWithoutExtension(url);
            // A handler keeps a suffix so that "Users.ashx" gives class "Users_ashx" and does not
            // clash with a "Users.aspx" page in the same folder.
            if (Path.GetExtension(url).Equals(".ashx", StringComparison.InvariantCultureIgnoreCase))
                pageName += "_ashx";


            ns = new CodeNamespace(baseName);
            buildUnit.Namespaces.Add(ns);

            typedef = new CodeTypeDeclaration(pageName);
            typedef.Attributes = MemberAttributes.Static | MemberAttributes.Public;
            typedef.CustomAttributes.Add(_GeneratedCodeAttribute);

            doc = page.GetAttribute("docComment");
            if (!string.IsNullOrEmpty(doc))
                typedef.Comments.Add(new CodeCommentStatement(doc, true));

            CodeConstructor constructor = new CodeConstructor();
            constructor.Attributes = MemberAttributes.Private;
            typedef.Members.Add(constructor);

            member = new CodeMemberField(typeof(String), "PageUrl");
            member.Attributes = (member.Attributes
                & ~MemberAttributes.AccessMask & ~MemberAttributes.ScopeMask)
                | MemberAttributes.Public | MemberAttributes.Const;
            // PageUrl holds the url exactly as given. TildePageUrl prefixes "~", so a url like
            // "/Admin/Users.aspx" gives "~/Admin/Users.aspx", the application-relative form.
            member.InitExpression = new CodePrimitiveExpression(url);
            typedef.Members.Add(member);

            member = new CodeMemberField(typeof(String), "TildePageUrl");
            member.Attributes = (member.Attributes
                & ~MemberAttributes.AccessMask & ~MemberAttributes.ScopeMask)
                | MemberAttributes.Public | MemberAttributes.Const;
            member.InitExpression = new CodePrimitiveExpression("~" + url);
            typedef.Members.Add(member);

            // Methods are added before the type joins its namespace; the order within the type
            // follows the document order of the methods.
            foreach (XmlElement method in methods)
                ProcessMethod(method, typedef);

            ns.Types.Add(typedef);
        }

        /// <summary>
        /// Reads the method-level attributes, then emits the four variants. Each variant is
        /// suffixed with a PageMethodsEngine constant except Get, which keeps the plain name.
        /// </summary>
        private static void ProcessMethod(XmlElement pageMethod, CodeTypeDeclaration type)
        {
            bool useDefault = false;
            CodeMemberMethod httpMethod;
            string urlFormat = null;

            foreach (XmlElement attribute in pageMethod.SelectNodes("Attributes/Attribute"))
            {
                var atType = attribute.GetAttribute("name");

                if (atType == typeof(PageMethodAttribute).FullName ||
                    string.Compare(atType, typeof(PageMethodAttribute).Name, true) == 0 ||
                    atType.ToLower() == "pagemethod")
                {
                    var arg = GetSingleArgumentAttributeValue(attribute);
                    // Only an argument equal to "true", in any case, marks the default method. A
                    // missing argument or any other value leaves it false.
                    useDefault = !string.IsNullOrEmpty(arg) && arg.ToLower() == "true";
                }
                else if (atType == typeof(UrlFormatAttribute).FullName ||
                    string.Compare(atType, typeof(UrlFormatAttribute).Name, true) == 0 ||
                    atType.ToLower() == "urlformat")
                {
                    urlFormat = GetSingleArgumentAttributeValue(attribute);
                }
            }

            httpMethod = PrepareMethod(pageMethod, type.Name, useDefault, urlFormat, MethodType.Get);
            type.Members.Add(httpMethod);

            httpMethod = PrepareMethod(pageMethod, type.Name, useDefault, urlFormat, MethodType.Post);
            // The suffix is added after PrepareMethod has used the plain name in the generated
            // engine call.
            httpMethod.Name += PageMethodsEngine.SUFFIX_Post;
            type.Members.Add(httpMethod);

            httpMethod = PrepareMethod(pageMethod, type.Name, useDefault, urlFormat, MethodType.GetPostData);
            httpMethod.Name += PageMethodsEngine.SUFFIX_GetPostData;
            type.Members.Add(httpMethod);

            httpMethod = PrepareMethod(pageMethod, type.Name, useDefault, urlFormat, MethodType.Raw);
            httpMethod.Name += PageMethodsEngine.SUFFIX_Raw;
            type.Members.Add(httpMethod);
        }

        /// <summary>
        /// Reads the value attribute of the first Argument child element. It returns null when
        /// there is no Argument element and an empty string when the attribute is missing.
        /// </summary>
        private static string GetSingleArgumentAttributeValue(XmlElement attribute)
        {
            var arg = attribute["Argument"];

            return arg == null ? null : arg.GetAttribute("value");
        }

        #endregion
    }
}
