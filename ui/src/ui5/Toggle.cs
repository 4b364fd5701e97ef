/*
 * Holds a boolean state that, when changed, is copied to linked toggles and then drawn by
 * RefreshView. ToggleActive5 draws the state by activating or deactivating the GameObject,
 * optionally inverted. ToggleInteractable5 adds an interactable flag that propagates to its links
 * the same way. In the editor, OnValidate pushes both values to the links after each inspector
 * edit.
 */
using UnityEngine;
using System.Collections.Generic;

namespace ui5
{
   public interface IToggle5
   {
      bool IsOn { get; }
      bool IsInteractable { get; }

      void SetInteractable(bool interactable);

      void SetState(bool on);
      void On();
      void Off();
      void Toggle();
   }

   public class Toggle5 : MonoBehaviour, IToggle5
   {
      #pragma warning disable 0649
      [SerializeField] protected List<Toggle5> linked;
      [SerializeField] protected bool _state;
      #pragma warning restore 0649

      public bool IsOn
      {
         get { return _state; }
      }
      public virtual bool IsInteractable
      {
         // The base toggle always reports false here and ignores SetInteractable.
         get { return false; }
      }

      virtual public void SetInteractable(bool interactable)
      {
      }

      public void SetState(bool on)
      {
         if (linked == null) linked = new List<Toggle5>();

         // Returning early on an equal state is what ends mutual links. If A links to B and B
         // links to A, A sets B, B calls A again, and A stops here.
         if (_state == on) return;

         _state = on;
         foreach (Toggle5 toggle in linked)
            toggle.SetState(_state);

         RefreshView();
      }

      public void On()
      {
         SetState(true);
      }
      public void Off()
      {
         SetState(false);
      }
      public void Toggle()
      {
         SetState(!_state);
      }

      virtual protected void Awake()
      {
      }
      virtual protected void Start()
      {
      }
      /// <summary>
      /// Pushes the current state and interactable flag to every linked toggle whenever the
      /// inspector changes. Links that already match return early.
      /// </summary>
      virtual protected void OnValidate()
      {
         if (linked == null)
            linked = new List<Toggle5>();

         foreach (Toggle5 toggle in linked)
         {
            toggle.SetState(IsOn);
            toggle.SetInteractable(IsInteractable);
         }

         RefreshView();
      }

      virtual protected void RefreshView()
      {
      }
   }

   public class ToggleActive5 : Toggle5
   {
      #pragma warning disable 0649
      [SerializeField] bool reverseLogic;
      #pragma warning restore 0649

      override protected void RefreshView()
      {
         // With reverseLogic set, the object is active while the toggle is off.
         if (!reverseLogic)
            gameObject.SetActive(_state);
         else
            gameObject.SetActive(!_state);
      }
   }

   public class ToggleInteractable5 : Toggle5
   {
      #pragma warning disable 0649
      [SerializeField] protected bool _interactable = true;
      #pragma warning restore 0649

      public override bool IsInteractable
      {
         get { return _interactable; }
      }

      override public void SetInteractable(bool interactable)
      {
         if (_interactable != interactable)
         {
            _interactable = interactable;
            foreach (Toggle5 toggle in linked)
               toggle.SetInteractable(_interactable);

            RefreshView();
         }
      }

      /// <summary>
      /// Passive is the inverse of the interactable flag, so setting Passive to true makes the
      /// toggle non-interactable.
      /// </summary>
      public bool Passive
      {
         get { return !_interactable; }
         set { SetInteractable(!value); }
      }
   }
}
