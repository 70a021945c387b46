// Stand-in for System.Runtime.InteropServices.ComAwareEventInfo and ComEventsHelper, whose Mono versions throw
// NotImplementedException (Mono has no COM connection points). The add-in detaches host events with
// ComAwareEventInfo and attaches/detaches OnDocumentChange with ComEventsHelper (DocumentChangeEventSink).
// Here the host's event sources are managed objects (the host stand-in) implementing the *_Event interfaces,
// so both go through the event interface's ordinary EventInfo.
//
// Declared in namespace System.Runtime.InteropServices so the callers' own `using` picks them up unchanged: a
// type declared in the compilation wins over the same-named type of a referenced assembly (mscorlib), with the
// compiler warning CS0436. They are internal so no other assembly that references PropertyTools.dll sees two
// candidates for the name.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

namespace System.Runtime.InteropServices
{
    /// <summary>
    /// An EventInfo for an event of a COM event interface (e.g. Inventor.ApplicationEventsSink_Event). Adding and
    /// removing a handler calls the interface's add/remove accessor on the target object.
    /// </summary>
    internal class ComAwareEventInfo : EventInfo
    {
        private readonly EventInfo m_inner;

        public ComAwareEventInfo(Type type, string eventName)
        {
            if (type is null)
            {
                throw new ArgumentNullException(nameof(type));
            }

            if (eventName is null)
            {
                throw new ArgumentNullException(nameof(eventName));
            }

            // An interface's GetEvent sees only the events it declares itself, so inherited interfaces are searched
            // too.
            m_inner = type.GetEvent(eventName)
                ?? type.GetInterfaces().Select(i => i.GetEvent(eventName)).FirstOrDefault(e => e is not null)
                ?? throw new ArgumentException(
                    string.Format(CultureInfo.InvariantCulture, "{0} has no event {1}.", type.FullName, eventName),
                    nameof(eventName));
        }

        public override void AddEventHandler(object target, Delegate handler) =>
            ComEventsHelper.InvokeAccessor(m_inner.GetAddMethod(true), target, handler);

        public override void RemoveEventHandler(object target, Delegate handler) =>
            ComEventsHelper.InvokeAccessor(m_inner.GetRemoveMethod(true), target, handler);

        public override EventAttributes Attributes => m_inner.Attributes;

        public override Type DeclaringType => m_inner.DeclaringType;

        public override string Name => m_inner.Name;

        public override Type ReflectedType => m_inner.ReflectedType;

        public override MethodInfo GetAddMethod(bool nonPublic) => m_inner.GetAddMethod(nonPublic);

        public override MethodInfo GetRaiseMethod(bool nonPublic) => m_inner.GetRaiseMethod(nonPublic);

        public override MethodInfo GetRemoveMethod(bool nonPublic) => m_inner.GetRemoveMethod(nonPublic);

        public override object[] GetCustomAttributes(bool inherit) => m_inner.GetCustomAttributes(inherit);

        public override object[] GetCustomAttributes(Type attributeType, bool inherit) =>
            m_inner.GetCustomAttributes(attributeType, inherit);

        public override bool IsDefined(Type attributeType, bool inherit) => m_inner.IsDefined(attributeType, inherit);
    }

    /// <summary>
    /// Attaches a delegate to the event identified by a source interface IID and DISPID on an event source object.
    /// The event is found among the events of the interfaces the object implements:
    /// 1. if an interface carries [ComEventInterface] whose source interface has Guid <c>iid</c>, only its events
    ///    are candidates, and the source method with [DispId(dispid)] names the event when it is declared;
    /// 2. otherwise the event whose delegate type is the handler's type, or else the only event whose delegate
    ///    signature the handler's signature matches (same parameter count and direction; reference types
    ///    assignable; enums and integers of the same size interchangeable). No match, or more than one, throws.
    /// A handler of a different delegate type is wrapped in an adapter of the event's delegate type that converts
    /// the arguments (and the out/ref values back); Remove detaches that same adapter.
    /// </summary>
    internal static class ComEventsHelper
    {
        private static readonly ConditionalWeakTable<object, List<Subscription>> s_subscriptions =
            new ConditionalWeakTable<object, List<Subscription>>();

        public static void Combine(object rcw, Guid iid, int dispid, Delegate d)
        {
            if (rcw is null)
            {
                throw new ArgumentNullException(nameof(rcw));
            }

            if (d is null)
            {
                return;
            }

            EventInfo eventInfo = FindEvent(rcw.GetType(), iid, dispid, d.GetType());
            Delegate attached = Adapt(d, eventInfo.EventHandlerType);
            InvokeAccessor(eventInfo.GetAddMethod(true), rcw, attached);

            List<Subscription> list = s_subscriptions.GetOrCreateValue(rcw);
            lock (list)
            {
                list.Add(new Subscription(iid, dispid, d, attached, eventInfo));
            }
        }

        public static Delegate Remove(object rcw, Guid iid, int dispid, Delegate d)
        {
            if (rcw is null)
            {
                throw new ArgumentNullException(nameof(rcw));
            }

            if (d is null || !s_subscriptions.TryGetValue(rcw, out List<Subscription> list))
            {
                return null;
            }

            Subscription found;
            lock (list)
            {
                found = list.LastOrDefault(s => s.Iid == iid && s.DispId == dispid && s.Handler.Equals(d));
                if (found is null)
                {
                    return null;
                }

                list.Remove(found);
            }

            InvokeAccessor(found.Event.GetRemoveMethod(true), rcw, found.Attached);
            return d;
        }

        internal static void InvokeAccessor(MethodInfo accessor, object target, Delegate handler)
        {
            if (accessor is null)
            {
                throw new InvalidOperationException("The event has no add or remove accessor.");
            }

            try
            {
                accessor.Invoke(target, new object[] { handler });
            }
            catch (TargetInvocationException ex) when (ex.InnerException is not null)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }

        private static EventInfo FindEvent(Type sourceType, Guid iid, int dispid, Type handlerType)
        {
            Type[] interfaces = sourceType.GetInterfaces();

            // 1. Interfaces declared as the event interface of the source interface iid.
            var sourceMatched = new List<EventInfo>();
            foreach (Type eventInterface in interfaces)
            {
                var marker = eventInterface.GetCustomAttribute<ComEventInterfaceAttribute>(false);
                if (marker?.SourceInterface is null || marker.SourceInterface.GUID != iid)
                {
                    continue;
                }

                MethodInfo sourceMethod = marker.SourceInterface.GetMethods()
                    .FirstOrDefault(m => m.GetCustomAttribute<DispIdAttribute>(false)?.Value == dispid);
                EventInfo named = sourceMethod is null ? null : eventInterface.GetEvent(sourceMethod.Name);
                if (named is not null)
                {
                    return named;
                }

                sourceMatched.AddRange(eventInterface.GetEvents());
            }

            // 2. Otherwise all events of all implemented interfaces, matched by the handler's delegate type.
            List<EventInfo> candidates = sourceMatched.Count > 0
                ? sourceMatched
                : interfaces.SelectMany(i => i.GetEvents()).ToList();
            candidates = candidates
                .GroupBy(e => (e.DeclaringType, e.Name))
                .Select(g => g.First())
                .ToList();

            List<EventInfo> exact = candidates.Where(e => e.EventHandlerType == handlerType).ToList();
            List<EventInfo> matches = exact.Count > 0
                ? exact
                : candidates.Where(e => SignaturesMatch(e.EventHandlerType, handlerType)).ToList();
            if (matches.Count == 1)
            {
                return matches[0];
            }

            throw new InvalidOperationException(string.Format(
                CultureInfo.InvariantCulture,
                "{0} events on {1} match source interface {2}, DISPID {3}, handler {4}{5}.",
                matches.Count == 0 ? "No" : "Several",
                sourceType.FullName,
                iid,
                dispid,
                handlerType.FullName,
                matches.Count == 0 ? string.Empty : ": " + string.Join(", ", matches.Select(e => e.Name))));
        }

        private static bool SignaturesMatch(Type eventDelegate, Type handlerDelegate)
        {
            MethodInfo e = eventDelegate.GetMethod("Invoke");
            MethodInfo h = handlerDelegate.GetMethod("Invoke");
            ParameterInfo[] ep = e.GetParameters();
            ParameterInfo[] hp = h.GetParameters();
            if (ep.Length != hp.Length || !TypesMatch(e.ReturnType, h.ReturnType))
            {
                return false;
            }

            for (int i = 0; i < ep.Length; i++)
            {
                if (ep[i].ParameterType.IsByRef != hp[i].ParameterType.IsByRef
                    || !TypesMatch(ep[i].ParameterType, hp[i].ParameterType))
                {
                    return false;
                }
            }

            return true;
        }

        private static bool TypesMatch(Type a, Type b)
        {
            if (a.IsByRef)
            {
                a = a.GetElementType();
            }

            if (b.IsByRef)
            {
                b = b.GetElementType();
            }

            if (a == b)
            {
                return true;
            }

            if (a == typeof(void) || b == typeof(void))
            {
                return false;
            }

            if (!a.IsValueType && !b.IsValueType)
            {
                return a.IsAssignableFrom(b) || b.IsAssignableFrom(a);
            }

            int sizeA = IntegralSize(a);
            return sizeA != 0 && sizeA == IntegralSize(b);
        }

        private static int IntegralSize(Type t)
        {
            if (t.IsEnum)
            {
                t = Enum.GetUnderlyingType(t);
            }

            switch (Type.GetTypeCode(t))
            {
                case TypeCode.SByte:
                case TypeCode.Byte:
                    return 1;
                case TypeCode.Int16:
                case TypeCode.UInt16:
                    return 2;
                case TypeCode.Int32:
                case TypeCode.UInt32:
                    return 4;
                case TypeCode.Int64:
                case TypeCode.UInt64:
                    return 8;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Returns <paramref name="handler"/> itself when it already has the event's delegate type, otherwise a
        /// delegate of that type which converts each argument, calls the handler, and converts ref/out values and
        /// the result back.
        /// </summary>
        private static Delegate Adapt(Delegate handler, Type eventDelegate)
        {
            if (handler.GetType() == eventDelegate)
            {
                return handler;
            }

            MethodInfo eventInvoke = eventDelegate.GetMethod("Invoke");
            MethodInfo handlerInvoke = handler.GetType().GetMethod("Invoke");
            ParameterInfo[] ep = eventInvoke.GetParameters();
            ParameterInfo[] hp = handlerInvoke.GetParameters();

            ParameterExpression[] parameters = ep.Select(p => Expression.Parameter(p.ParameterType, p.Name)).ToArray();
            var locals = new List<ParameterExpression>();
            var body = new List<Expression>();
            var copyBack = new List<Expression>();
            var arguments = new Expression[hp.Length];
            for (int i = 0; i < hp.Length; i++)
            {
                Type handlerType = hp[i].ParameterType;
                if (!handlerType.IsByRef)
                {
                    arguments[i] = ConvertTo(parameters[i], handlerType);
                    continue;
                }

                ParameterExpression local = Expression.Variable(handlerType.GetElementType(), hp[i].Name);
                locals.Add(local);
                if (!ep[i].IsOut)
                {
                    body.Add(Expression.Assign(local, ConvertTo(parameters[i], local.Type)));
                }

                arguments[i] = local;
                copyBack.Add(Expression.Assign(parameters[i], ConvertTo(local, ep[i].ParameterType.GetElementType())));
            }

            Expression call = Expression.Call(Expression.Constant(handler), handlerInvoke, arguments);
            ParameterExpression result = null;
            if (eventInvoke.ReturnType == typeof(void))
            {
                body.Add(call);
            }
            else
            {
                result = Expression.Variable(eventInvoke.ReturnType, "result");
                locals.Add(result);
                body.Add(Expression.Assign(result, ConvertTo(call, eventInvoke.ReturnType)));
            }

            body.AddRange(copyBack);
            if (result is not null)
            {
                body.Add(result);
            }
            else
            {
                body.Add(Expression.Empty());
            }

            return Expression.Lambda(eventDelegate, Expression.Block(locals, body), parameters).Compile();
        }

        private static Expression ConvertTo(Expression value, Type type) =>
            value.Type == type ? value : Expression.Convert(value, type);

        private sealed class Subscription
        {
            internal Subscription(Guid iid, int dispId, Delegate handler, Delegate attached, EventInfo eventInfo)
            {
                Iid = iid;
                DispId = dispId;
                Handler = handler;
                Attached = attached;
                Event = eventInfo;
            }

            internal Guid Iid { get; }

            internal int DispId { get; }

            internal Delegate Handler { get; }

            internal Delegate Attached { get; }

            internal EventInfo Event { get; }
        }
    }
}
