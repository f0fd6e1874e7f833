/// <summary>
/// Routes messages to callbacks chosen by the static type argument T, and falls back to a catch-all
/// element handler for types with no registered callback. Register, unregister and replace edit a
/// per-type multicast delegate that is stored as object and cast back to ElementHandler&lt;T&gt;
/// when used. Dispatch compares the message level against a settable minimum level, Information by
/// default. Messages below it are written to the trace source instead of reaching the typed
/// handler. A message of an unregistered type goes to the element handler, or raises
/// ProcessException when none is set.
/// </summary>
internal sealed class EventDispatcher : ICallbackRegistry
{
    /// <summary>
    /// Each value is an ElementHandler&lt;T&gt; whose T matches its key, and the casts in the get,
    /// unregister and dispatch paths depend on that pairing.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<System.Type, object> handlers = new System.Collections.Generic.Dictionary<System.Type, object>();
    private readonly Utils.ILoggedUserContext userContext;
    private readonly Utils.SmartTraceSource traceSource;
    private LogLevel minimumLevel = LogLevel.Information;
    private ElementHandler<Message> elementHandler;

    public EventDispatcher(Utils.ILoggedUserContext loggedUserContext)
    {
        userContext = loggedUserContext;
        traceSource = Utils.Logger.GetTraceSource(JalvoMex.SynchronizationConstants.SmartTraceName, userContext);
    }

    public LogLevel GetMinimumLevel()
    {
        return minimumLevel;
    }

    public void SetMinimumLevel(LogLevel level)
    {
        minimumLevel = level;
    }

    public ElementHandler<Message> GetElementHandler()
    {
        return elementHandler;
    }

    public void SetElementHandler(ElementHandler<Message> handler)
    {
        elementHandler = handler;
    }

    /// <summary>
    /// The lookup is by exact typeof(T), so a handler registered for a base message type is not
    /// found when asked for with a derived type.
    /// </summary>
    public ElementHandler<T> GetTypedHandler<T>() where T : Message
    {
        if (handlers.ContainsKey(typeof(T)))
        {
            return (ElementHandler<T>)handlers[typeof(T)];
        }

        throw new IBardCoreStructure.HighLevelLogic.Exceptions.UnknownErrorTypeException();
    }

    public void RegisterHandler<T>(ElementHandler<T> handler) where T : Message
    {
        this.EnsureNotNull<T>(handler);

        if (handlers.ContainsKey(typeof(T)))
        {
            ElementHandler<T> existing = (ElementHandler<T>)handlers[typeof(T)];
            // The new handler comes first in the combined delegate, so registering A and then B
            // makes the invocation order B, A.
            handler += existing;
        }

        handlers[typeof(T)] = handler;
    }

    public void UnregisterHandler<T>(ElementHandler<T> handler) where T : Message
    {
        this.EnsureNotNull<T>(handler);

        if (handlers.ContainsKey(typeof(T)))
        {
            ElementHandler<T> existing = (ElementHandler<T>)handlers[typeof(T)];
            // Removing the last handler removes the key, so the type falls back to the element
            // handler again.
            existing -= handler;
            if (existing != null)
                handlers[typeof(T)] = existing;
            else
                handlers.Remove(typeof(T));
            return;
        }

        throw new IBardCoreStructure.HighLevelLogic.Exceptions.UnknownErrorTypeException();
    }

    public void ReplaceHandler<T>(ElementHandler<T> handler) where T : Message
    {
        this.EnsureNotNull<T>(handler);
        // Overwrites any combined chain already stored for T, unlike RegisterHandler, which
        // prepends to it.
        handlers[typeof(T)] = handler;
    }

    public void Dispatch<T>(T message) where T : Message
    {
        if (handlers.ContainsKey(typeof(T)))
        {
            // The level filter guards only typed handlers; the element handler branch below
            // receives messages of every level.
            if (message.GetLevel() >= GetMinimumLevel())
            {
                ElementHandler<T> handler = (ElementHandler<T>)handlers[typeof(T)];
                handler(message);
            }
            else
            {
                traceSource.TraceEvent(System.Diagnostics.TraceEventType.Error, message.GetText());
            }
        }
        else if (GetElementHandler() != null)
        {
            GetElementHandler()(message);
        }
        else
        {
            throw new ProcessException(message, typeof(T).ToString());
        }
    }

    private void EnsureNotNull<T>(ElementHandler<T> handler) where T : Message
    {
        if (handler == null)
        {
            throw new System.ArgumentException(StringLookup.Get(-1047985497));
        }
    }
}
