// Stand-in for System.DirectoryServices.AccountManagement, which is not part of Mono and which no
// package serves for it. Only what OSUtils calls: the machine context answers from this machine's
// own account database (/etc/passwd and /etc/group); there is no domain controller here.
using System;
using System.Collections.Generic;
using System.IO;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType
    {
        Machine,
        Domain
    }

    public enum IdentityType
    {
        SamAccountName
    }

    public class PrincipalContext : IDisposable
    {
        public PrincipalContext(ContextType contextType) : this(contextType, null)
        {
        }

        public PrincipalContext(ContextType contextType, string name)
        {
            if (contextType != ContextType.Machine)
            {
                throw new InvalidOperationException("The server could not be contacted: no domain controller here.");
            }
        }

        // nothing is held open here: the account database is read afresh on each call
        public void Dispose()
        {
        }
    }

    public class GroupPrincipal
    {
        private readonly string name;

        public GroupPrincipal(string name)
        {
            this.name = name;
        }

        public override string ToString()
        {
            return name;
        }
    }

    public class UserPrincipal : IDisposable
    {
        private readonly string name;
        private readonly string primaryGroupId;

        private UserPrincipal(string name, string primaryGroupId)
        {
            this.name = name;
            this.primaryGroupId = primaryGroupId;
        }

        public static UserPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
        {
            string name = identityValue.Substring(identityValue.IndexOf('\\') + 1);
            foreach (string line in File.ReadAllLines("/etc/passwd"))
            {
                string[] fields = line.Split(':');
                if (fields.Length > 3 && fields[0] == name)
                {
                    return new UserPrincipal(name, fields[3]);
                }
            }
            return null;
        }

        public List<GroupPrincipal> GetGroups()
        {
            List<GroupPrincipal> groups = new List<GroupPrincipal>();
            foreach (string line in File.ReadAllLines("/etc/group"))
            {
                string[] fields = line.Split(':');
                if (fields.Length > 3 &&
                    (fields[2] == primaryGroupId || Array.IndexOf(fields[3].Split(','), name) >= 0))
                {
                    groups.Add(new GroupPrincipal(fields[0]));
                }
            }
            return groups;
        }

        public void Dispose()
        {
        }
    }
}
