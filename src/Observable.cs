/*
 * A minimal push subject and a key filter built on it. Subject keeps its observers in a list, and
 * Next calls each one's OnNext in subscription order; disposing what Subscribe returned removes
 * that observer again. distinctKey attaches a PassFirstOfKey handler to the source. That handler
 * records each item's key in one HashSet and forwards the item to a new subject only when the key
 * is new. The set is never cleared, so each key passes once for the life of that handler.
 */
using System;
using System.Collections.Generic;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;

namespace Snmp
{
  public static class Observable
  {
    /// <summary>
    /// Hands each item given to Next to every observer subscribed at that time.
    /// </summary>
    public class Subject<T> : IObservable<T>
    {
      private readonly List<IObserver<T>> observers = new List<IObserver<T>>();

      public void Next(T item)
      {
        foreach (IObserver<T> observer in this.observers)
          observer.OnNext(item);
      }

      public IDisposable Subscribe(IObserver<T> observer)
      {
        this.observers.Add(observer);
        // Dispose removes one occurrence only, so an observer subscribed twice keeps receiving
        // items after one disposal.
        return new Unsubscribe<T>(this.observers, observer);
      }
    }

    internal class Unsubscribe<T> : IDisposable
    {
      public readonly List<IObserver<T>> observers;
      public readonly IObserver<T> observer;

      internal Unsubscribe(List<IObserver<T>> observers, IObserver<T> observer)
      {
        this.observers = observers;
        this.observer = observer;
      }

      public void Dispose()
      {
        this.observers.Remove(this.observer);
      }
    }

    /// <summary>
    /// A subject that passes on only the first item of each key that source yields.
    /// </summary>
    public static Subject<T> distinctKey<T, K>(FSharpFunc<T, K> keyOf, IObservable<T> source)
    {
      Subject<T> subject = new Subject<T>();
      ObservableModule.Add<T>(new PassFirstOfKey<T, K>(keyOf, new HashSet<K>(), subject), source);
      return subject;
    }

    internal class PassFirstOfKey<T, K> : FSharpFunc<T, Unit>
    {
      public readonly FSharpFunc<T, K> keyOf;
      public readonly HashSet<K> seen;
      public readonly Subject<T> subject;

      internal PassFirstOfKey(FSharpFunc<T, K> keyOf, HashSet<K> seen, Subject<T> subject)
      {
        this.keyOf = keyOf;
        this.seen = seen;
        this.subject = subject;
      }

      public override Unit Invoke(T item)
      {
        if (this.seen.Add(this.keyOf.Invoke(item)))
          this.subject.Next(item);
        return (Unit)null;
      }
    }
  }
}
