/*
 * Holds a collection of implicit custom objects with add, remove and scene box invalidation, and
 * it is disposable with a disposed notification.
 */
using System;
using System.Collections.Generic;

namespace OblaLio
{
    public interface IImplicitCustomObjectContainer : INotifyDisposed, IDisposable
    {
        ICollection<IImplicitCustomObject> ImplicitCustomObjects { get; }
        void AddImplicitCustomObject(IImplicitCustomObject obj);
        void RemoveImplicitCustomObject(IImplicitCustomObject obj);
        void InvalidateSceneBox();
    }
}
