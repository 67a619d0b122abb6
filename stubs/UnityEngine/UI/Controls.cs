// Stand-in for Unity's UnityEngine.UI ScrollRect, InputField and Dropdown: values, validation, positions and events
// as in Unity (no keyboard, no drawing).
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [DisallowMultipleComponent] [RequireComponent(typeof(RectTransform))]
    public partial class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }
        [Serializable] public class ScrollRectEvent : UnityEvent<Vector2> { }

        [SerializeField] RectTransform m_Content, m_Viewport;
        [SerializeField] bool m_Horizontal = true, m_Vertical = true;
        [SerializeField] MovementType m_MovementType = MovementType.Elastic;
        [SerializeField] float m_Elasticity = 0.1f;
        [SerializeField] bool m_Inertia = true;
        [SerializeField] float m_DecelerationRate = 0.135f, m_ScrollSensitivity = 1.0f;
        [SerializeField] ScrollRectEvent m_OnValueChanged = new ScrollRectEvent();
        [EngineState] [NonSerialized] Vector2 m_Velocity;
        protected ScrollRect() { }

        public RectTransform content { get => m_Content; set => m_Content = value; }
        public RectTransform viewport { get => m_Viewport; set => m_Viewport = value; }
        public bool horizontal { get => m_Horizontal; set => m_Horizontal = value; }
        public bool vertical { get => m_Vertical; set => m_Vertical = value; }
        public MovementType movementType { get => m_MovementType; set => m_MovementType = value; }
        public float elasticity { get => m_Elasticity; set => m_Elasticity = value; }
        public bool inertia { get => m_Inertia; set => m_Inertia = value; }
        public float decelerationRate { get => m_DecelerationRate; set => m_DecelerationRate = value; }
        public float scrollSensitivity { get => m_ScrollSensitivity; set => m_ScrollSensitivity = value; }
        public ScrollRectEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        /// <summary>
        /// The velocity is only stored in this stub. Nothing moves the content by it or slows it
        /// down, unlike Unity, whose LateUpdate keeps scrolling with inertia after a drag.
        /// </summary>
        public Vector2 velocity { get => m_Velocity; set => m_Velocity = value; }
        protected RectTransform viewRect => m_Viewport != null ? m_Viewport : (RectTransform)transform;
        public void StopMovement() { m_Velocity = Vector2.zero; }

        // The content's rect in the view's local space.
        void ContentBounds(out Vector2 min, out Vector2 max)
        {
            var corners = new Vector3[4];
            m_Content.GetWorldCorners(corners);
            min = new Vector2(float.MaxValue, float.MaxValue); max = new Vector2(float.MinValue, float.MinValue);
            foreach (Vector3 c in corners)
            {
                Vector3 p = viewRect.InverseTransformPoint(c);
                min = new Vector2(Math.Min(min.x, p.x), Math.Min(min.y, p.y));
                max = new Vector2(Math.Max(max.x, p.x), Math.Max(max.y, p.y));
            }
        }
        float GetNormalized(int axis)
        {
            if (m_Content == null) return 0f;
            ContentBounds(out Vector2 cmin, out Vector2 cmax);
            Rect v = viewRect.rect;
            float vmin = axis == 0 ? v.xMin : v.yMin, vsize = axis == 0 ? v.width : v.height, csize = cmax[axis] - cmin[axis];
            if (csize <= vsize || Mathf.Approximately(csize, vsize)) return vmin > cmin[axis] ? 1f : 0f;
            return (vmin - cmin[axis]) / (csize - vsize);
        }
        protected virtual void SetNormalizedPosition(float value, int axis)
        {
            if (m_Content == null) return;
            ContentBounds(out Vector2 cmin, out Vector2 cmax);
            Rect v = viewRect.rect;
            float vmin = axis == 0 ? v.xMin : v.yMin, vsize = axis == 0 ? v.width : v.height;
            float hiddenLength = cmax[axis] - cmin[axis] - vsize;
            float contentBoundsMinPosition = vmin - value * hiddenLength;
            Vector3 localPosition = m_Content.localPosition;
            float newLocalPosition = localPosition[axis] + contentBoundsMinPosition - cmin[axis];
            if (Mathf.Abs(localPosition[axis] - newLocalPosition) > 0.01f)
            {
                localPosition[axis] = newLocalPosition;
                m_Content.localPosition = localPosition;
                m_Velocity[axis] = 0;
                // The event fires at once, inside the setter, in this stub. Unity instead raises
                // onValueChanged from LateUpdate, after it notices that the content or view bounds
                // moved.
                m_OnValueChanged.Invoke(normalizedPosition);
            }
        }
        public Vector2 normalizedPosition
        {
            get => new Vector2(horizontalNormalizedPosition, verticalNormalizedPosition);
            set { SetNormalizedPosition(value.x, 0); SetNormalizedPosition(value.y, 1); }
        }
        public float horizontalNormalizedPosition { get => GetNormalized(0); set => SetNormalizedPosition(value, 0); }
        public float verticalNormalizedPosition { get => GetNormalized(1); set => SetNormalizedPosition(value, 1); }
    }

    public partial class InputField : Selectable, IUpdateSelectedHandler, IPointerClickHandler, ISubmitHandler
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public enum InputType { Standard, AutoCorrect, Password }
        public enum CharacterValidation { None, Integer, Decimal, Alphanumeric, Name, EmailAddress }
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        public delegate char OnValidateInput(string text, int charIndex, char addedChar);
        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        [Serializable] public class EndEditEvent : UnityEvent<string> { }
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }

        [SerializeField] protected Text m_TextComponent;
        [SerializeField] protected Graphic m_Placeholder;
        [SerializeField] ContentType m_ContentType = ContentType.Standard;
        [SerializeField] InputType m_InputType = InputType.Standard;
        [SerializeField] char m_AsteriskChar = '*';
        [SerializeField] LineType m_LineType = LineType.SingleLine;
        [SerializeField] CharacterValidation m_CharacterValidation = CharacterValidation.None;
        [SerializeField] int m_CharacterLimit = 0;
        [SerializeField] SubmitEvent m_OnSubmit = new SubmitEvent();
        [SerializeField] EndEditEvent m_OnDidEndEdit = new EndEditEvent();
        [SerializeField] OnChangeEvent m_OnValueChanged = new OnChangeEvent();
        [SerializeField] bool m_ReadOnly = false;
        [SerializeField] protected string m_Text = string.Empty;
        [EngineState] [NonSerialized] bool m_AllowInput, m_ShouldActivateNextUpdate;
        [EngineState] [NonSerialized] int m_CaretPosition, m_SelectAnchor;
        protected InputField() { }

        public Text textComponent { get => m_TextComponent; set { m_TextComponent = value; UpdateLabel(); } }
        public Graphic placeholder { get => m_Placeholder; set { m_Placeholder = value; UpdateLabel(); } }
        public bool isFocused => m_AllowInput;
        public bool readOnly { get => m_ReadOnly; set => m_ReadOnly = value; }
        public bool multiLine => m_LineType != LineType.SingleLine;
        public char asteriskChar { get => m_AsteriskChar; set { m_AsteriskChar = value; UpdateLabel(); } }
        public SubmitEvent onSubmit { get => m_OnSubmit; set => m_OnSubmit = value; }
        public EndEditEvent onEndEdit { get => m_OnDidEndEdit; set => m_OnDidEndEdit = value; }
        public OnChangeEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public OnValidateInput onValidateInput { get; set; }
        public int characterLimit
        {
            get => m_CharacterLimit;
            set { m_CharacterLimit = Math.Max(0, value); if (m_CharacterLimit > 0 && m_Text.Length > m_CharacterLimit) SetText(m_Text.Substring(0, m_CharacterLimit)); }
        }
        public LineType lineType { get => m_LineType; set { m_LineType = value; if (m_ContentType != ContentType.Custom && m_ContentType != ContentType.Standard && m_ContentType != ContentType.Autocorrected && value != LineType.SingleLine) m_ContentType = ContentType.Standard; } }
        public InputType inputType { get => m_InputType; set { m_InputType = value; m_ContentType = ContentType.Custom; } }
        public CharacterValidation characterValidation { get => m_CharacterValidation; set { m_CharacterValidation = value; m_ContentType = ContentType.Custom; } }
        public ContentType contentType
        {
            get => m_ContentType;
            set
            {
                m_ContentType = value;
                switch (value)
                {
                    case ContentType.Standard: m_InputType = InputType.Standard; m_CharacterValidation = CharacterValidation.None; break;
                    case ContentType.Autocorrected: m_InputType = InputType.AutoCorrect; m_CharacterValidation = CharacterValidation.None; break;
                    case ContentType.IntegerNumber: m_LineType = LineType.SingleLine; m_InputType = InputType.Standard; m_CharacterValidation = CharacterValidation.Integer; break;
                    case ContentType.DecimalNumber: m_LineType = LineType.SingleLine; m_InputType = InputType.Standard; m_CharacterValidation = CharacterValidation.Decimal; break;
                    case ContentType.Alphanumeric: m_LineType = LineType.SingleLine; m_InputType = InputType.Standard; m_CharacterValidation = CharacterValidation.Alphanumeric; break;
                    case ContentType.Name: m_LineType = LineType.SingleLine; m_InputType = InputType.Standard; m_CharacterValidation = CharacterValidation.Name; break;
                    case ContentType.EmailAddress: m_LineType = LineType.SingleLine; m_InputType = InputType.Standard; m_CharacterValidation = CharacterValidation.EmailAddress; break;
                    case ContentType.Password: m_LineType = LineType.SingleLine; m_InputType = InputType.Password; m_CharacterValidation = CharacterValidation.None; break;
                    case ContentType.Pin: m_LineType = LineType.SingleLine; m_InputType = InputType.Password; m_CharacterValidation = CharacterValidation.Integer; break;
                }
                UpdateLabel();
            }
        }
        public int caretPosition { get => m_CaretPosition; set { m_CaretPosition = Mathf.Clamp(value, 0, m_Text.Length); m_SelectAnchor = m_CaretPosition; } }
        public int selectionAnchorPosition { get => m_SelectAnchor; set => m_SelectAnchor = Mathf.Clamp(value, 0, m_Text.Length); }
        public int selectionFocusPosition { get => m_CaretPosition; set => m_CaretPosition = Mathf.Clamp(value, 0, m_Text.Length); }
        public void MoveTextEnd(bool shift) { m_CaretPosition = m_Text.Length; if (!shift) m_SelectAnchor = m_CaretPosition; }
        public void MoveTextStart(bool shift) { m_CaretPosition = 0; if (!shift) m_SelectAnchor = 0; }

        public string text { get => m_Text; set => SetText(value); }
        public void SetTextWithoutNotify(string input) => SetText(input, false);
        void SetText(string value, bool sendCallback = true)
        {
            if (text == value) return;
            if (value == null) value = "";
            value = value.Replace("\0", string.Empty);
            if (m_LineType == LineType.SingleLine) value = value.Replace("\n", "").Replace("\t", "");
            if (onValidateInput != null || m_CharacterValidation != CharacterValidation.None)
            {
                m_Text = "";
                OnValidateInput validate = onValidateInput ?? Validate;
                m_CaretPosition = m_SelectAnchor = value.Length;
                int limit = m_CharacterLimit > 0 ? Math.Min(m_CharacterLimit, value.Length) : value.Length;
                for (int i = 0; i < limit; ++i)
                {
                    char c = validate(m_Text, m_Text.Length, value[i]);
                    if (c != 0) m_Text += c;
                }
            }
            else m_Text = m_CharacterLimit > 0 && value.Length > m_CharacterLimit ? value.Substring(0, m_CharacterLimit) : value;
            m_CaretPosition = Math.Min(m_CaretPosition, m_Text.Length); m_SelectAnchor = Math.Min(m_SelectAnchor, m_Text.Length);
            if (sendCallback) m_OnValueChanged.Invoke(m_Text);
            UpdateLabel();
        }

        // Unity's built-in validation of one added character (0 rejects it).
        protected char Validate(string text, int pos, char ch)
        {
            if (m_CharacterValidation == CharacterValidation.None || !enabled) return ch;
            if (m_CharacterValidation == CharacterValidation.Integer || m_CharacterValidation == CharacterValidation.Decimal)
            {
                bool cursorBeforeDash = pos == 0 && text.Length > 0 && text[0] == '-';
                bool dashInSelection = text.Length > 0 && text[0] == '-' && ((m_CaretPosition == 0 && m_SelectAnchor > 0) || (m_SelectAnchor == 0 && m_CaretPosition > 0));
                bool selectionAtStart = m_CaretPosition == 0 || m_SelectAnchor == 0;
                if (!cursorBeforeDash || dashInSelection)
                {
                    if (ch >= '0' && ch <= '9') return ch;
                    if (ch == '-' && (pos == 0 || selectionAtStart)) return ch;
                    if ((ch == '.' || ch == ',') && m_CharacterValidation == CharacterValidation.Decimal && text.IndexOfAny(new[] { '.', ',' }) == -1) return ch;
                }
                return (char)0;
            }
            if (m_CharacterValidation == CharacterValidation.Alphanumeric)
                return (ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9') ? ch : (char)0;
            if (m_CharacterValidation == CharacterValidation.Name)
            {
                if (char.IsLetter(ch)) return char.IsLower(ch) && (pos == 0 || text[pos - 1] == ' ') ? char.ToUpper(ch) : ch;
                if (ch == '\'' || ch == ' ') return pos > 0 && text[pos - 1] != ' ' && text[pos - 1] != '\'' ? ch : (char)0;
                return (char)0;
            }
            if (m_CharacterValidation == CharacterValidation.EmailAddress)
            {
                if ((ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9')) return ch;
                if (ch == '@' && text.IndexOf('@') == -1) return ch;
                if ("!#$%&'*+-/=?^_`{|}~".IndexOf(ch) != -1) return ch;
                if (ch == '.') { char last = text.Length > 0 ? text[Mathf.Clamp(pos, 0, text.Length - 1)] : ' '; return last != '.' ? ch : (char)0; }
            }
            return (char)0;
        }

        protected void UpdateLabel()
        {
            if (m_TextComponent == null) return;
            string shown = m_InputType == InputType.Password ? new string(m_AsteriskChar, m_Text.Length) : m_Text;
            // The whole value, or its asterisk mask, goes to the label in this stub. Unity shows
            // only the part that fits the text rect and also draws the caret and the selection.
            m_TextComponent.text = shown;
            if (m_Placeholder != null) m_Placeholder.enabled = string.IsNullOrEmpty(m_Text);
        }
        internal override void OnEnabledByEngine() { base.OnEnabledByEngine(); if (m_Text == null) m_Text = string.Empty; UpdateLabel(); }
        internal override void OnDisabledByEngine() { m_ShouldActivateNextUpdate = false; DeactivateInputField(); base.OnDisabledByEngine(); }

        // As Unity: activation takes effect in the next LateUpdate.
        protected virtual void LateUpdate()
        {
            if (!m_ShouldActivateNextUpdate) return;
            m_ShouldActivateNextUpdate = false;
            // Activation here only sets focus and puts the caret at the end. Unity's activation
            // also makes this object the EventSystem's selected object and opens a touch keyboard
            // where the platform supports one.
            if (!isFocused && IsActive() && IsInteractable()) { m_AllowInput = true; MoveTextEnd(false); }
        }
        public void ActivateInputField()
        {
            if (m_TextComponent == null || !IsActive() || !IsInteractable()) return;
            if (isFocused) return;
            m_ShouldActivateNextUpdate = true;
        }
        public void DeactivateInputField()
        {
            if (!m_AllowInput) return;
            m_AllowInput = false;
            m_OnDidEndEdit.Invoke(m_Text);
        }
        public void ForceLabelUpdate() => UpdateLabel();
        public override void OnSelect(BaseEventData eventData) { base.OnSelect(eventData); ActivateInputField(); }
        public override void OnDeselect(BaseEventData eventData) { DeactivateInputField(); base.OnDeselect(eventData); }
        public virtual void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) ActivateInputField(); }
        /// <summary>
        /// The body is empty in this stub, so typed keys never change the text. Unity reads
        /// keyboard events here to insert and delete characters, move the caret, and end editing on
        /// Enter or Escape.
        /// </summary>
        public virtual void OnUpdateSelected(BaseEventData eventData) { }
        public virtual void OnSubmit(BaseEventData eventData)
        {
            if (!IsActive() || !IsInteractable()) return;
            // When the field is already focused, this stub raises onSubmit and ends editing.
            // Unity's OnSubmit only schedules activation; Unity sends onSubmit from its keyboard
            // handling instead.
            if (!isFocused) m_ShouldActivateNextUpdate = true;
            else { m_OnSubmit.Invoke(m_Text); DeactivateInputField(); }
        }
    }

    public partial class Dropdown : Selectable, IPointerClickHandler, ISubmitHandler, ICancelHandler
    {
        [Serializable]
        public class OptionData
        {
            [SerializeField] string m_Text;
            [SerializeField] Sprite m_Image;
            public OptionData() { }
            public OptionData(string text) { this.text = text; }
            public OptionData(Sprite image) { this.image = image; }
            public OptionData(string text, Sprite image) { this.text = text; this.image = image; }
            public string text { get => m_Text; set => m_Text = value; }
            public Sprite image { get => m_Image; set => m_Image = value; }
        }
        [Serializable]
        public class OptionDataList
        {
            [SerializeField] List<OptionData> m_Options = new List<OptionData>();
            public List<OptionData> options { get => m_Options; set => m_Options = value; }
        }
        [Serializable] public class DropdownEvent : UnityEvent<int> { }

        [SerializeField] RectTransform m_Template;
        [SerializeField] Text m_CaptionText;
        [SerializeField] Image m_CaptionImage;
        [SerializeField] Text m_ItemText;
        [SerializeField] Image m_ItemImage;
        [SerializeField] int m_Value;
        [SerializeField] OptionDataList m_Options = new OptionDataList();
        [SerializeField] DropdownEvent m_OnValueChanged = new DropdownEvent();
        [SerializeField] float m_AlphaFadeSpeed = 0.15f;
        [EngineState] [NonSerialized] GameObject m_Dropdown;
        static readonly OptionData s_NoOptionData = new OptionData();
        protected Dropdown() { }

        public RectTransform template { get => m_Template; set { m_Template = value; RefreshShownValue(); } }
        public Text captionText { get => m_CaptionText; set { m_CaptionText = value; RefreshShownValue(); } }
        public Image captionImage { get => m_CaptionImage; set { m_CaptionImage = value; RefreshShownValue(); } }
        public Text itemText { get => m_ItemText; set { m_ItemText = value; RefreshShownValue(); } }
        public Image itemImage { get => m_ItemImage; set { m_ItemImage = value; RefreshShownValue(); } }
        public List<OptionData> options { get => m_Options.options; set { m_Options.options = value; RefreshShownValue(); } }
        public DropdownEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public float alphaFadeSpeed { get => m_AlphaFadeSpeed; set => m_AlphaFadeSpeed = value; }
        public int value { get => m_Value; set => Set(value); }
        public void SetValueWithoutNotify(int input) => Set(input, false);
        public bool IsExpanded => m_Dropdown != null;

        void Set(int value, bool sendCallback = true)
        {
            if (value == m_Value || options.Count == 0) return;
            m_Value = Mathf.Clamp(value, 0, options.Count - 1);
            RefreshShownValue();
            if (sendCallback) m_OnValueChanged.Invoke(m_Value);
        }
        protected override void Awake() { base.Awake(); if (m_CaptionImage) m_CaptionImage.enabled = m_CaptionImage.sprite != null; if (m_Template) m_Template.gameObject.SetActive(false); }
        protected override void Start() { base.Start(); RefreshShownValue(); }

        public void RefreshShownValue()
        {
            OptionData data = s_NoOptionData;
            if (options.Count > 0) data = options[Mathf.Clamp(m_Value, 0, options.Count - 1)];
            if (m_CaptionText) m_CaptionText.text = data != null && data.text != null ? data.text : "";
            if (m_CaptionImage) { m_CaptionImage.sprite = data?.image; m_CaptionImage.enabled = m_CaptionImage.sprite != null; }
        }
        public void AddOptions(List<OptionData> options) { this.options.AddRange(options); RefreshShownValue(); }
        public void AddOptions(List<string> options) { foreach (string s in options) this.options.Add(new OptionData(s)); RefreshShownValue(); }
        public void AddOptions(List<Sprite> options) { foreach (Sprite s in options) this.options.Add(new OptionData(s)); RefreshShownValue(); }
        public void ClearOptions() { options.Clear(); m_Value = 0; RefreshShownValue(); }

        // As Unity: the list is a copy of the template named "Dropdown List" beside it, one toggle item per option;
        // choosing an item sets the value and closes the list.
        public void Show()
        {
            if (!IsActive() || !IsInteractable() || m_Dropdown != null || m_Template == null) return;
            Toggle srcItem = m_Template.GetComponentInChildren<Toggle>(true);
            m_Dropdown = Object.Instantiate(m_Template.gameObject, m_Template.parent, false);
            m_Dropdown.name = "Dropdown List";
            m_Dropdown.SetActive(true);
            Toggle itemTemplate = m_Dropdown.GetComponentInChildren<Toggle>(true);
            if (srcItem == null || itemTemplate == null) return;
            string textPath = PathFrom(srcItem.transform, m_ItemText != null ? m_ItemText.transform : null);
            string imagePath = PathFrom(srcItem.transform, m_ItemImage != null ? m_ItemImage.transform : null);
            for (int i = 0; i < options.Count; ++i)
            {
                OptionData data = options[i];
                GameObject go = Object.Instantiate(itemTemplate.gameObject, itemTemplate.transform.parent, false);
                go.SetActive(true);
                go.name = "Item " + i + (data.text != null ? ": " + data.text : "");
                Toggle t = go.GetComponent<Toggle>();
                t.isOn = m_Value == i;
                Text itemTxt = Find<Text>(go, textPath);
                if (itemTxt != null) itemTxt.text = data.text;
                Image itemImg = Find<Image>(go, imagePath);
                if (itemImg != null) { itemImg.sprite = data.image; itemImg.enabled = data.image != null; }
                int index = i;
                t.onValueChanged.AddListener(x => OnSelectItem(index));
            }
            itemTemplate.gameObject.SetActive(false);
        }
        static string PathFrom(Transform root, Transform t)
        {
            if (t == null) return null;
            if (t == root) return "";
            string p = null;
            for (; t != null && t != root; t = t.parent) p = p == null ? t.name : t.name + "/" + p;
            return t == root ? p : null;
        }
        static T Find<T>(GameObject item, string path) where T : Component
        {
            if (path == null) return null;
            Transform t = path.Length == 0 ? item.transform : item.transform.Find(path);
            return t != null ? t.GetComponent<T>() : null;
        }
        void OnSelectItem(int index) { value = index; Hide(); }
        public void Hide()
        {
            // This stub destroys the list at once and never reads alphaFadeSpeed. Unity fades the
            // list out over that time and also removes the click blocker it placed behind the
            // list.
            if (m_Dropdown != null) { Object.Destroy(m_Dropdown); m_Dropdown = null; }
            Select();
        }
        public virtual void OnPointerClick(PointerEventData eventData) { Show(); }
        public virtual void OnSubmit(BaseEventData eventData) { Show(); }
        public virtual void OnCancel(BaseEventData eventData) { Hide(); }
    }
}
