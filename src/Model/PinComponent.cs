/*
 * Each tracked object is checked every half second, and all live ones whenever
 * RescanRegisteredVisiblePins runs. Refresh takes down a non-permanent pin whose skill gate is now
 * locked; otherwise it asks MinimapPatch to add or update the pin when the object lies within the
 * discovery radius or the minimap reports its spot as explored. That explored check calls the
 * minimap's private IsExplored through a delegate built once by reflection, which stays null when
 * the method is missing. Registered holds every component from Awake to OnDestroy, and destroying
 * one also removes its pin unless the config marks it permanent.
 */
using System;
using System.Collections.Generic;
using AutoMapPins.Discovery;
using AutoMapPins.Patches;
using HarmonyLib;
using UnityEngine;

namespace AutoMapPins.Model
{
    // Added to each loaded object that has an active configured pin; shows that pin once the
    // object's spot is discovered.
    internal class PinComponent : MonoBehaviour
    {
        private const float CheckIntervalSeconds = 0.5f;
        private static readonly HashSet<PinComponent> Registered = new HashSet<PinComponent>();
        /// <summary>
        /// Built once per process; when null, only the discovery radius can reveal a pin.
        /// </summary>
        private static readonly Func<Minimap, Vector3, bool> IsExplored = CreateIsExplored();
        private PositionedObject _positionedObject;
        private MapPin _pin;
        /// <summary>
        /// Starts at 0, so the first Update refreshes at once.
        /// </summary>
        private float _nextCheck;

        internal static bool IsExploredReflectionAvailable => IsExplored != null;

        private static Func<Minimap, Vector3, bool> CreateIsExplored()
        {
            var method = AccessTools.Method(typeof(Minimap), "IsExplored", new[] { typeof(Vector3) });
            return method == null ? null : AccessTools.MethodDelegate<Func<Minimap, Vector3, bool>>(method);
        }

        internal static void RescanRegisteredVisiblePins()
        {
            foreach (var component in Registered) component.Refresh();
        }

        private void Awake()
        {
            _positionedObject = PositionedObject.FromGameObject(gameObject);
            Registered.Add(this);
        }

        private void Update()
        {
            if (Time.time < _nextCheck) return;
            _nextCheck = Time.time + CheckIntervalSeconds;
            Refresh();
        }

        private void OnDestroy()
        {
            Registered.Remove(this);
            // IsPermanent null counts as not permanent, so such a pin is removed with its object.
            if (_pin != null && _pin.Config.IsPermanent != true) MinimapPatch.RemoveDistantPin(_pin);
        }

        private void Refresh()
        {
            if (!Minimap.instance) return;
            // A pin that became locked is taken down; permanent pins stay.
            if (_pin != null && _pin.Config.IsPermanent != true && !ExplorationSkillGate.IsUnlocked(_pin.Config))
            {
                MinimapPatch.RemoveDistantPin(_pin);
                _pin = null;
                return;
            }
            var position = _positionedObject.ObjectPosition;
            // Either test is enough; for example, an object far outside the radius still gets its
            // pin once its spot was explored earlier.
            if (DiscoveryRadiusService.IsWithinDiscoveryRadius(position) ||
                (IsExplored != null && IsExplored(Minimap.instance, position)))
            {
                // The returned pin is kept so later refreshes and OnDestroy can take it down.
                _pin = MinimapPatch.UpsertDistantPin(_positionedObject);
            }
        }
    }
}
