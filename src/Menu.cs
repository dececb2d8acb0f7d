/*
 * Inspector data for one menu entry: its action flag, web and audit visibility, target screen,
 * icon, role requirement and account type.
 */
using UnityEngine;

namespace Ivy
{
    public class Menu : MonoBehaviour
    {
        public enum AccountType
        {
            All,
            Normal,
            Dealer,
            Admin
        }
        public bool action;        
        public bool showInWeb = true;
        public bool showInAudit = false;
        public Screen screen;        
        public Sprite icon;
        public bool requiresRole = false;
        public Operator.Role role;
        public AccountType accountType = AccountType.Normal;
    }
}
