namespace WorkingCompanionOperations
{
    /// <summary>
    /// Two relationship groups: bodyguards are companions of the player's group, standby actors
    /// respect both the player and the bodyguards, so neither side shoots the other.
    /// </summary>
    public sealed class CompanionRelationshipService
    {
        private const string FriendGroupName = "WCO_BODYGUARD";
        private const string NeutralGroupName = "WCO_STANDBY";
        private const int RelationCompanion = 0;
        private const int RelationRespect = 1;

        // Groups are added once per session; the game has a limited number of them.
        private bool _groupsAdded;
        private bool _relationsApplied;
        private int _friendGroup;
        private int _neutralGroup;

        /// <summary>
        /// Called every tick, so it does nothing once the groups and relations are in place.
        /// </summary>
        public void EnsureRelationshipGroups()
        {
            if (!_groupsAdded)
            {
                CompanionNativeBridge.AddRelationshipGroup(FriendGroupName);
                CompanionNativeBridge.AddRelationshipGroup(NeutralGroupName);
                _groupsAdded = true;
            }

            if (_relationsApplied)
            {
                return;
            }

            // AddRelationshipGroup drops the hash the native writes back, so the names are hashed
            // here.
            _friendGroup = CompanionNativeBridge.GetHashKey(FriendGroupName);
            _neutralGroup = CompanionNativeBridge.GetHashKey(NeutralGroupName);
            int playerGroup = CompanionNativeBridge.GetHashKey("PLAYER");

            SetBothWays(RelationCompanion, _friendGroup, playerGroup);
            CompanionNativeBridge.SetRelationshipBetweenGroups(RelationCompanion, _friendGroup, _friendGroup);
            SetBothWays(RelationRespect, _neutralGroup, playerGroup);
            SetBothWays(RelationRespect, _neutralGroup, _friendGroup);
            _relationsApplied = true;
        }

        /// <summary>
        /// Only marks the relations for reapplying after the player ped changed; the groups
        /// themselves are kept.
        /// </summary>
        public void ResetRelationshipGroups()
        {
            _relationsApplied = false;
        }

        public void ApplyFriend(int pedHandle)
        {
            if (pedHandle == 0)
            {
                return;
            }

            EnsureRelationshipGroups();
            CompanionNativeBridge.SetPedRelationshipGroupHash(pedHandle, _friendGroup);
        }

        public void ApplyNeutral(int pedHandle)
        {
            if (pedHandle == 0)
            {
                return;
            }

            EnsureRelationshipGroups();
            CompanionNativeBridge.SetPedRelationshipGroupHash(pedHandle, _neutralGroup);
        }

        private static void SetBothWays(int relation, int left, int right)
        {
            CompanionNativeBridge.SetRelationshipBetweenGroups(relation, left, right);
            CompanionNativeBridge.SetRelationshipBetweenGroups(relation, right, left);
        }
    }
}
