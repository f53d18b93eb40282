using System;
using System.Collections.Generic;

namespace DrariLia.Copilot
{
    /// <summary>
    /// Stable handles (<c>@face_N</c>, <c>@edge_N</c>, ...) for entities the agent
    /// was shown, so a later verb can name them.
    /// </summary>
    public class HandleTable
    {
        public static bool IsHandle(string text)
        {
            throw new NotImplementedException("[modeling] HandleTable.IsHandle");
        }

        public int Count => throw new NotImplementedException("[modeling] HandleTable.Count");

        public string Register(object entity, string kind, Dictionary<string, object> info)
        {
            throw new NotImplementedException("[modeling] HandleTable.Register");
        }

        public object Resolve(string handle)
        {
            throw new NotImplementedException("[modeling] HandleTable.Resolve");
        }

        public Dictionary<string, object> Describe(string handle)
        {
            throw new NotImplementedException("[modeling] HandleTable.Describe");
        }

        public void Replace(string handle, object entity)
        {
            throw new NotImplementedException("[modeling] HandleTable.Replace");
        }

        public List<Dictionary<string, object>> List()
        {
            throw new NotImplementedException("[modeling] HandleTable.List");
        }

        public void Clear()
        {
            throw new NotImplementedException("[modeling] HandleTable.Clear");
        }
    }
}
