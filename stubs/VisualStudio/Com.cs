// Stands in for Visual Studio 2005; no part of the add-in. A COM object of Visual Studio's
// automation model, as far as the add-in calls it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;

namespace VisualStudio
{
  /// <summary>
  /// Answers a member called with its arguments; a property getter takes none.
  /// </summary>
  public delegate object Member(object[] args);

  /// <summary>
  /// The members that a Com object answers, by name: a property by its name (its getter's name
  /// without "get_"), a method by its name. A value that is not a Member is a property's value.
  /// </summary>
  public class Members : Dictionary<string, object>
  {
  }

  /// <summary>
  /// A transparent proxy that casts to the interfaces given and answers their members from a
  /// Members table; a member that the table lacks gives its return type's default value.
  /// </summary>
  public class Com : RealProxy, IRemotingTypeInfo
  {
    private readonly Members _members;
    private readonly Type[] _interfaces;

    private Com(Members members, Type[] interfaces)
      : base(interfaces[0])
    {
      _members = members;
      _interfaces = interfaces;
    }

    public static object Wrap(Members members, params Type[] interfaces)
    {
      return new Com(members, interfaces).GetTransparentProxy();
    }

    public static object List(System.Collections.IList items, Type collection)
    {
      return Wrap(new Members
      {
        ["GetEnumerator"] = (Member) (a => items.GetEnumerator()),
        ["Count"] = (Member) (a => items.Count),
        ["Item"] = (Member) (a => items[Convert.ToInt32(a[0]) - 1])
      }, collection);
    }

    public string TypeName
    {
      get { return _interfaces[0].FullName; }
      set { }
    }

    public bool CanCastTo(Type fromType, object o)
    {
      return _interfaces.Any(fromType.IsAssignableFrom);
    }

    public override IMessage Invoke(IMessage message)
    {
      IMethodCallMessage call = (IMethodCallMessage) message;
      object[] args = call.Args;
      string name = call.MethodName.StartsWith("get_") ? call.MethodName.Substring(4) : call.MethodName;
      Type returnType = ((MethodInfo) call.MethodBase).ReturnType;
      object value, result;

      try
      {
        if (name == "Equals")
          result = ReferenceEquals(args[0], GetTransparentProxy());
        else if (name == "GetHashCode")
          result = RuntimeHelpers.GetHashCode(this);
        else if (name == "ToString")
          result = TypeName;
        else if (_members.TryGetValue(name, out value))
          result = value is Member ? ((Member) value)(args) : value;
        else
          result = returnType.IsValueType && returnType != typeof(void) ? Activator.CreateInstance(returnType) : null;
      }
      catch (Exception ex)
      {
        return new ReturnMessage(ex, call);
      }

      return new ReturnMessage(returnType == typeof(void) ? null : result, args, args.Length, call.LogicalCallContext, call);
    }
  }
}
