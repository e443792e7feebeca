using System;

namespace Pelreria.VisualInstaller.Project
{
    /// <summary>
    /// Its message tells the user what to do.
    /// </summary>
    public class ProjectException : Exception
    {
        public ProjectException(string message) : base(message)
        {
        }
    }
}
