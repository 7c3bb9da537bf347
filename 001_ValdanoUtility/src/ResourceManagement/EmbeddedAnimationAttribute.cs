/*
 * Attaches one or more pairs of file name and integer order to a field; both values come from the
 * public constructor and stay writable through their properties.
 */
using System;

namespace Valdano.Utility.ResourceManagement
{
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class EmbeddedAnimationAttribute : Attribute
    {
        private int _animationOrder;
        private string _fileName;

        /// <summary>
        /// Being private, this constructor forces every attribute usage to supply both a file name
        /// and an order.
        /// </summary>
        private EmbeddedAnimationAttribute()
        {
        }

        public EmbeddedAnimationAttribute(string fileName, int animationOrder)
        {
            _fileName = fileName;
            _animationOrder = animationOrder;
        }

        public string FileName
        {
            get { return _fileName; }
            set { _fileName = value; }
        }

        public int AnimationOrder
        {
            get { return _animationOrder; }
            set { _animationOrder = value; }
        }
    }
}
