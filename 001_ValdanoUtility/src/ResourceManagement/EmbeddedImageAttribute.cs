using System;

namespace Valdano.Utility.ResourceManagement
{
    /// <summary>
    /// Names the embedded image file of an enum field for one ImageState; a field may carry one
    /// attribute per state. The file name is relative to the resource prefix that
    /// ImageHandler.InitializeAssemblyResources registers for the enum type.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class EmbeddedImageAttribute : Attribute
    {
        private string _fileName;
        private ImageState _state = ImageState.Normal;

        public EmbeddedImageAttribute(string fileName)
        {
            _fileName = fileName;
        }

        public string FileName
        {
            get { return _fileName; }
        }

        public ImageState State
        {
            get { return _state; }
            set { _state = value; }
        }
    }
}
