/*
 * Builds a vertical form of setting editors for a list of EditInfo values and writes user changes
 * back to the circuit. The constructor picks one editor view per EditInfo, adds a separator box
 * wherever a new section starts, and gives every labeled editor one shared label width so the
 * inputs line up. PerformLayout must run after the view's width is known; it stacks the editors
 * top to bottom and places the separators. Each editor copies control input into its EditInfo and
 * calls Commit, which applies it as one undoable circuit edit. After that, Commit either refreshes
 * the whole inspector or lets the editor redisplay the value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AppKit;
using Foundation;
using CoreGraphics;
using ObjCRuntime;

namespace Circuit.Mac
{
	public class Editor : NSView
	{
		/// <summary>
		/// Taken off the frame width in PerformLayout, so editors stop this many points short of
		/// the right edge.
		/// </summary>
		public static readonly nfloat VerticalPad = 8;
		/// <summary>
		/// Y position of the first editor.
		/// </summary>
		public static readonly nfloat Top = 18;

		/// <summary>
		/// Flipped coordinates make y grow downward, so PerformLayout's increasing y stacks editors
		/// from the top.
		/// </summary>
		public override bool IsFlipped { get {
				return true;
			} }

		readonly List<EditInfo> _editInfos;
		readonly List<InfoEditor> _editors;
		/// <summary>
		/// One separator box per section name; a later box for the same name replaces the earlier
		/// entry.
		/// </summary>
		readonly Dictionary<string, NSBox> _boxes = new Dictionary<string, NSBox>();

		public Editor(IEnumerable<EditInfo> editInfos, InspectorController inspector) {
			AutoresizingMask = NSViewResizingMask.WidthSizable | NSViewResizingMask.HeightSizable;
			foreach (var child in Subviews)
				child.RemoveFromSuperview ();

			_editInfos = new List<EditInfo>(editInfos);
			_editors = new List<InfoEditor>();

			string lastSection = null;
			foreach (var ei in _editInfos) {
				// A separator is shown when the section is non-empty, differs from the previous
				// one, and this is not the first editor. For sections "", "A", "A", "B", the
				// second and fourth editors get one.
				bool showSection = !string.IsNullOrEmpty(ei.Section) && ei.Section != lastSection && _editors.Count > 0;
				lastSection = ei.Section;

				InfoEditor editor = null;
				// The first matching field decides the editor. A fixed range gets a stepper only
				// when its span is under 100000, so 0..1000 gets one and 0..1000000 falls through
				// to a plain ValueEditor.
				if (ei.checkbox != null)
					editor = new CheckboxEditor (ei, showSection);
				else if (ei.Link != null)
					editor = new LinkEditor (ei);
				else if (ei.FilePicker != null)
					editor = new FilePickerEditor (ei);
				else if (ei.Choice != null)
					editor = new ChoiceEditor(ei);
				else if (ei.textf != null)
					editor = new TextEditor(ei);
				else if (ei.IsFixedRange && Math.Abs(ei.FixedMin - ei.FixedMax) < 100000)
					editor = new RangedValueEditor(ei);
				else
					editor = new ValueEditor(ei);
				// Commit uses Inspector to rebuild the form, so it is set before any user edit can
				// reach it.
				editor.Inspector = inspector;
				AddSubview(editor);
				_editors.Add(editor);

				if (showSection) {
					var box = new NSBox {
						BorderType = NSBorderType.LineBorder,
						BoxType = NSBoxType.NSBoxCustom,
						BorderColor = NSColor.FromDeviceWhite (0.87058824f, 1),
					};
					AddSubview(box);
					_boxes[ei.Section] = box;
				}
			}

			// Label width is the widest measured label, at least 44, plus 10. A widest label of 60
			// gives 70, and all-short labels give 54. Checkbox labels are not measured but still
			// receive the width.
			var maxLabel = 44f;
			var labelAttr = new NSMutableDictionary {
				{ NSAttributedString.FontAttributeName, InfoEditor.LabelFont },
			};
			foreach (var ed in _editors.Where(x => x.HasLabel && x.Info.checkbox == null)) {
				var size = new NSString (ed.Label.StringValue).StringSize (labelAttr);
				maxLabel = (float)Math.Max (maxLabel, size.Width);
			}
			foreach (var ed in _editors.Where(x => x.HasLabel)) {
				ed.LabelWidth = maxLabel + 10;
			}
		}

		/// <summary>
		/// Recomputes separators with the same rule as the constructor, so every lookup in _boxes
		/// finds a box. Example: at frame width 300, w is 292; a 21-high editor sits at y 18, and
		/// the next starts at 49. If the next one opens a section, its box goes at y 49 and the
		/// editor at 59.
		/// </summary>
		public void PerformLayout() {
			var y = Top;
			var gap = 10f;
			var pad = VerticalPad;
			var x = 0f;
			var w = Frame.Width - pad;
			string lastSection = null;
			int i = 0;
			foreach (var ed in _editors) {
				var ei = ed.Info;
				bool showSection = !string.IsNullOrEmpty(ei.Section) && ei.Section != lastSection && i > 0;
				lastSection = ei.Section;
				// Each editor sizes itself at a nominal width of 200 before being stretched to w
				// here.
				ed.PerformLayout ();
				var h = ed.Frame.Height;
				// Lets editors stretch with later width changes; y positions are only recomputed
				// by another PerformLayout.
				ed.AutoresizingMask = NSViewResizingMask.WidthSizable;
				if (showSection) {
					var box = _boxes [ei.Section];
					box.Frame = new CGRect ((nfloat)x + 8f, y, w - 8, 1);
					y += gap;
				}
				ed.Frame = new CGRect ((nfloat)x, y, w, h);
				y += h + (nfloat)gap;
				i++;
			}
		}


		/// <summary>
		/// Base for one setting row. It owns the right-aligned name label, and subclasses add
		/// controls and lay them out at width 200, with child autoresizing masks carrying the
		/// stretch.
		/// </summary>
		abstract class InfoEditor : NSView
		{
			public readonly EditInfo Info;
			public InspectorController Inspector;
			public NSTextField Label;
			/// <summary>
			/// Set by Editor after construction and read in PerformLayout, so layout must follow
			/// construction.
			/// </summary>
			public nfloat LabelWidth;
			/// <summary>
			/// Negative offset nudges the label text up to align with the input's text.
			/// </summary>
			protected static readonly nfloat LabelTop = -2;
			protected static readonly nfloat EntryHeight = 21;
			public static readonly NSFont LabelFont = NSFont.SystemFontOfSize(NSFont.SystemFontSize);
			public static readonly NSFont InputFont = NSFont.SystemFontOfSize(NSFont.SystemFontSize);

			public InfoEditor (EditInfo info) {
				Info = info;
				LabelWidth = 100;
				Label = new NSTextField {
					Font = LabelFont,
					Selectable = false,
					DrawsBackground = false,
					Bezeled = false,
					Editable = false,
					StringValue = info.Name,
					Alignment = NSTextAlignment.Right,
				};
			}
			public virtual bool HasLabel {
				get {
					return true;
				}
			}
			/// <summary>
			/// Applies Info to the circuit as one undoable edit named after the setting. An
			/// exception from SetEditValue is logged, and EndEdit always runs so the edit is
			/// always closed. Without a circuit, nothing is applied but the follow-up below still
			/// runs.
			/// </summary>
			protected virtual void Commit() {
				var circuit = Info.Circuit;
				var rejected = false;
				if (circuit != null) {
					circuit.BeginEdit("Edit " + Info.Name);
					try {
						circuit.SetEditValue(Info);
					}
					catch (Exception ex) {
						Log.Error (ex);
						rejected = true;
					} finally {
						circuit.EndEdit ();
					}
				}
				// A change that needs a new dialog, or that the circuit rejected, rebuilds the whole
				// inspector from the circuit, which replaces this editor, so OnSetValue is skipped
				// for it.
				if (rejected || Info.NeedsNewDialog) {
					if (Inspector != null)
						Inspector.Refresh();
				} else {
					OnSetValue ();
				}
			}
			/// <summary>
			/// Runs only after a commit that neither failed nor needs a new dialog.
			/// </summary>
			protected virtual void OnSetValue() { }
			public abstract void PerformLayout();
		}
		/// <summary>
		/// A full-width button that opens Info.Link. It reports no label, so it is skipped in width
		/// measurement and keeps its zero label width.
		/// </summary>
		class LinkEditor : InfoEditor
		{
			NSButton Hyperlink;
			public float Height = 36;

			public LinkEditor (EditInfo info) : base(info)
			{
				Hyperlink = new NSButton {
					BezelStyle = NSBezelStyle.RegularSquare,
					Title = info.Name,
					Target = this,
					Action = new Selector("linkClicked:"),
				};
				LabelWidth = 0;
				AddSubview(Hyperlink);
			}

			[Export ("linkClicked:")]
			void HandleLinkClicked (NSObject sender) {
				try {
					// Any exception from building or opening the URL is logged instead of
					// propagating out of the action.
					NSWorkspace.SharedWorkspace.OpenUrl (NSUrl.FromString (Info.Link));
				}
				catch (Exception e) {
					Log.Error (e);
				}
			}

			public override bool HasLabel { get { return false; } }

			public override void PerformLayout () {
				this.Frame = new CGRect (0, 0, 200, (nfloat)Height);
				Hyperlink.Frame = new CGRect (8, 4, 192, 28);
				Hyperlink.AutoresizingMask = NSViewResizingMask.WidthSizable;
			}
		}
		/// <summary>
		/// Shows the chosen path with Browse and Refresh buttons. Both buttons set the picker's
		/// Refresh flag and commit.
		/// </summary>
		class FilePickerEditor : InfoEditor
		{
			NSTextField Path;
			NSButton Browse, Refresh;
			public float Height = 42;
			NSOpenPanel _open;

			public FilePickerEditor (EditInfo info) : base(info)
			{
				Path = new NSTextField {
					Font = InputFont,
					DrawsBackground = false,
					Bezeled = false,
					Editable = false,
					Alignment = NSTextAlignment.Left,
				};
				Browse = new NSButton {
					BezelStyle = NSBezelStyle.ShadowlessSquare,
					Title = "Browse",
					Target = this,
					Action = new Selector("browseClicked:"),
				};
				Refresh = new NSButton {
					BezelStyle = NSBezelStyle.ShadowlessSquare,
					Title = "Refresh",
					Target = this,
					Action = new Selector("refreshClicked:"),
				};
				BindUI ();
				AddSubview (Label);
				AddSubview (Path);
				AddSubview (Browse);
				AddSubview (Refresh);
			}

			void BindUI() {
				Path.StringValue = Info.FilePicker.FilePath;
				// Refresh is enabled only if the path exists on disk when bound.
				Refresh.Enabled = System.IO.File.Exists (Info.FilePicker.FilePath);
			}
			[Export ("browseClicked:")]
			void HandleBrowseClicked (NSObject sender) {
				try {
					_open = new NSOpenPanel {
						AllowsMultipleSelection = false,
						CanChooseDirectories = false,
						CanChooseFiles = true,
						AllowedFileTypes = Info.FilePicker.FileTypeFilter.Select (x => x.Substring(1)).ToArray (),
					};
					// The completion callback reads _open, so the panel is kept in a field; 1 is
					// the panel's OK response.
					_open.BeginSheet(Window, delegate (nint button) {
						try {
							// The extension must equal a filter entry exactly, and == is
							// case-sensitive, so ".TXT" does not match ".txt".
							if (button == 1 && Info.FilePicker.FileTypeFilter.Any (x => x == System.IO.Path.GetExtension (_open.Url.Path))) {
								Info.FilePicker.FilePath = _open.Url.Path;
								Info.FilePicker.Refresh = true;
								Commit ();
								// Rebinds after committing so the path text and Refresh state
								// match the stored value.
								BindUI ();
							}
						} catch (Exception ex) {
							Log.Error (ex);
						}
					});
				}
				catch (Exception e) {
					Log.Error (e);
				}
			}
			[Export ("refreshClicked:")]
			void HandleRefreshClicked (NSObject sender) {
				try {
					Info.FilePicker.Refresh = true;
					Commit ();
					BindUI ();
				}
				catch (Exception e) {
					Log.Error (e);
				}
			}

			public override void PerformLayout () {
				this.Frame = new CGRect (0, 0, 200, (nfloat)Height);
				Label.Frame = new CGRect (0, LabelTop, LabelWidth, (nfloat)Height);
				var posy = 0;
				// Buttons share the top row and the path sits below at y 20. With LabelWidth 70,
				// Browse spans x 78 to 175 and Refresh starts at 183 with the same width.
				Path.Frame = new CGRect (LabelWidth + 8, 20 + posy, 200 - LabelWidth - 8, 20);
				Path.AutoresizingMask = NSViewResizingMask.WidthSizable;
				Browse.Frame = new CGRect (LabelWidth + 8, 0, 175 - LabelWidth - 8, 20);
				Browse.AutoresizingMask = NSViewResizingMask.NotSizable;
				Refresh.Frame = new CGRect (Browse.Frame.Right + 8, 0, 175 - LabelWidth - 8, 20);
				Refresh.AutoresizingMask = NSViewResizingMask.NotSizable;
			}
		}

		/// <summary>
		/// A popup of Info.Choice.Items whose item tags hold each item's index, so a selection maps
		/// back to an index rather than a title.
		/// </summary>
		class ChoiceEditor : InfoEditor
		{
			public NSPopUpButton Input;
			public float Height = 22;

			public ChoiceEditor(EditInfo info) : base(info)
			{
				Input = new NSPopUpButton {
					Font = InputFont,
					Target = this,
					Action = new Selector("handleInputChanged:"),
				};
				int index = 0;
				foreach (var choice in Info.Choice.Items) {
					Input.AddItem(choice);
					Input.LastItem.Tag = index;
					index++;
				}
				Input.SelectItem(Info.Choice.SelectedIndex);

				AddSubview(Label);
				AddSubview(Input);
			}
			[Export ("handleInputChanged:")]
			void HandleInputChanged(NSObject sender) {
				try {
					nint sel = Input.SelectedItem.Tag;
					// Negative tags are ignored, and an unchanged index does not commit.
					if (sel != Info.Choice.SelectedIndex && sel >= 0) {
						Info.Choice.SelectedIndex = (int)sel;
						Commit();
					}
				}
				catch (Exception e) {
					Log.Error (e);
				}
			}
			public override void PerformLayout () {
				this.Frame = new CGRect (0, 0, 200, (nfloat)Height);
				Label.Frame = new CGRect (0, LabelTop + 1, LabelWidth, (nfloat)Height);
				var posy = 0;
				Input.Frame = new CGRect (LabelWidth + 6, posy, 200 - LabelWidth - 4, (nfloat)Height - posy);
				Input.AutoresizingMask = NSViewResizingMask.WidthSizable;
			}
		}
		/// <summary>
		/// Multiline text gets a scrolling text view with a Save button. Single-line text commits
		/// when editing ends.
		/// </summary>
		class TextEditor : InfoEditor
		{
			public NSTextField SingleInput;
			public NSTextView MultiInput;
			public NSScrollView MultiScroller;
			public NSButton MultiSave;

			public TextEditor(EditInfo info) : base(info)
			{
				AddSubview(Label);
				if (Info.textf.IsMultiline) {
					MultiScroller = new NSScrollView (new CGRect (0, 0, 60, 60));
					var ps = MultiScroller.ContentSize;
					MultiScroller.BorderType = NSBorderType.BezelBorder;
					MultiScroller.HasVerticalScroller = true;
					MultiScroller.HasHorizontalScroller = true;
					MultiScroller.AutohidesScrollers = true;
					MultiScroller.AutoresizingMask = NSViewResizingMask.WidthSizable | NSViewResizingMask.HeightSizable;

					MultiInput = new NSTextView (new CGRect (0, 0, ps.Width, ps.Height)) {
						MinSize = new CGSize (0, ps.Height),
						MaxSize = new CGSize (float.MaxValue, float.MaxValue),
						VerticallyResizable = true,
						HorizontallyResizable = true,
					};
					MultiInput.AutoresizingMask = NSViewResizingMask.WidthSizable | NSViewResizingMask.HeightSizable;
					// An unbounded container that does not track the view width keeps lines from
					// wrapping, so long lines scroll horizontally.
					MultiInput.TextContainer.ContainerSize = new CGSize (float.MaxValue, float.MaxValue);
					MultiInput.TextContainer.WidthTracksTextView = false;
					// Typing enables Save; saving or reloading the value disables it again.
					MultiInput.TextDidChange += (sender, e) => {
						MultiSave.Enabled = true;
					};
					MultiInput.Font = InputFont;
					MultiScroller.DocumentView = MultiInput;

					MultiSave = new NSButton () {
						Title = "Save",
						Action = new Selector("save:"),
						Target = this,
						BezelStyle = NSBezelStyle.ShadowlessSquare,
						Enabled = false,
					};
					AddSubview (MultiScroller);
					AddSubview (MultiSave);
				} else {
					SingleInput = new NSTextField {
						Font = InputFont,
					};
					SingleInput.EditingEnded += HandleInputChanged;
					AddSubview(SingleInput);
				}
				PrintValue ();
			}
			void PrintValue() {
				if (SingleInput != null)
					SingleInput.StringValue = Info.textf.Text;
				else {
					MultiInput.Value = Info.textf.Text;
					MultiSave.Enabled = false;
				}
			}
			[Export("save:")]
			void Save(NSObject sender) {
				try {
					HandleInputChanged (sender, EventArgs.Empty);
				} catch (Exception ex) {
					Log.Error (ex);
				}
			}
				
			void HandleInputChanged(object sender, EventArgs e) {
				try {
					if (SingleInput != null)
						Info.textf.Text = SingleInput.StringValue.Trim();
					else {
						Info.textf.Text = MultiInput.Value.TrimEnd ();
						MultiSave.Enabled = false;
					}
					Commit();
					// Redisplays the text as stored, so trimming is visible to the user.
					PrintValue();
				} catch (Exception ex) {
					Log.Error (ex);
				}
			}
			public override void PerformLayout () {
				// A multiline row is 90 high, with the Save button in the top 21 points and the
				// scroller from y 25 filling the remaining 65.
				var h = SingleInput == null ? 90 : EntryHeight;
				this.Frame = new CGRect (0, 0, 200, h);
				Label.Frame = new CGRect (0, LabelTop, LabelWidth, h);
				if (SingleInput != null) {
					SingleInput.Frame = new CGRect (LabelWidth + 8, 0, 200 - LabelWidth - 8, h);
					SingleInput.AutoresizingMask = NSViewResizingMask.WidthSizable;
				} else {
					var z = 80;
					var h2 = EntryHeight;
					MultiScroller.Frame = new CGRect (LabelWidth + 8, h2+4, 200 - LabelWidth - 8, h-h2-4);
					MultiScroller.AutoresizingMask = NSViewResizingMask.WidthSizable;
					MultiSave.Frame = new CGRect (200 - z, 0, z, h2);
					MultiSave.AutoresizingMask = NSViewResizingMask.MinXMargin;
				}
			}
		}
		/// <summary>
		/// Edits Info.ValueText in a text field and commits only when the text actually changed.
		/// </summary>
		class ValueEditor : InfoEditor
		{
			public NSTextField Input;
			/// <summary>
			/// True while PrintValue writes the field, so EditingEnded ignores the programmatic
			/// text change.
			/// </summary>
			bool _printing = false;

			public ValueEditor(EditInfo info) : base(info)
			{
				Input = new NSTextField {
					Font = InputFont,
				};
				PrintValue();
				Input.EditingEnded += HandleEditingEnded;

				AddSubview(Label);
				AddSubview(Input);
			}
				
			protected virtual void PrintValue() {
				_printing = true;
				Input.StringValue = Info.ValueText;
				_printing = false;
			}
			void HandleEditingEnded(object sender, EventArgs e) {
				try {
					if (!_printing) {
						var text = Input.StringValue;
						if (Info.ValueText != text) {
							Info.ValueText = text;
							Commit ();
						}
					}
				} catch (Exception ex) {
					Log.Error (ex);
				}
			}
			/// <summary>
			/// Commits a numeric value unless it is within 1e-15 of the current one. Integral
			/// settings are rounded first, so 2.6 is stored as 3.
			/// </summary>
			protected void Commit(double resValue) {
				if (Math.Abs(Info.Value - resValue) > 1e-15) {
					Info.Value = resValue;
					if (Info.IsIntegral)
						Info.Value = Math.Round(Info.Value);
					Commit();
				}
			}
			protected override void OnSetValue() {
				if (Info.Circuit != null) {
					// After a commit, reads the value back from the circuit so the field shows
					// what the circuit holds.
					var newInfo = Info.Circuit.GetEditValue(Info.Element, Info.ValueIndex);
					Info.Value = newInfo.Value;
				}
				PrintValue();
			}
			public override void PerformLayout () {
				this.Frame = new CGRect (0, 0, 200, EntryHeight);
				Label.Frame = new CGRect (0, LabelTop, LabelWidth, EntryHeight);
				Input.Frame = new CGRect (LabelWidth + 8, 0, 200 - LabelWidth - 8, EntryHeight);
				Input.AutoresizingMask = NSViewResizingMask.WidthSizable;
			}
		}
		/// <summary>
		/// Adds a stepper to the value field for fixed-range settings.
		/// </summary>
		class RangedValueEditor : ValueEditor
		{
			public NSStepper Slider;
			public int SliderWidth = 11;

			public RangedValueEditor(EditInfo info) : base(info)
			{
				Slider = new NSStepper {
					Action = new Selector("sliderChanged:"),
					Target = this,
					MinValue = info.FixedMin,
					MaxValue = info.IsIntegral ? info.FixedMax+1 : info.FixedMax,
					DoubleValue = info.Value,
				};
				Slider.Increment = Info.IsIntegral ? 1 : Info.FixedIncrement;
				Slider.Cell.ControlSize = NSControlSize.Small;
				AddSubview(Slider);
			}
			[Export("sliderChanged:")]
			void HandleSliderChanged(NSObject sender) {
				try {
					if (Info.IsIntegral)
						Commit (Slider.IntValue);
					else
						Commit(Slider.DoubleValue);
					PrintValue ();
					// Moves focus back to the text field after a step.
					Input.Window?.MakeFirstResponder (Input);
				} catch (Exception ex) {
					Log.Error (ex);
				}
			}
			protected override void PrintValue() {
				base.PrintValue ();
				// The base constructor calls this override before Slider is assigned, so Slider
				// can be null here.
				if (Slider != null)
					Slider.DoubleValue = Info.Value;
			}
			public override void PerformLayout () {
				this.Frame = new CGRect (0, 0, 200, EntryHeight);
				Label.Frame = new CGRect (0, LabelTop, LabelWidth, EntryHeight);
				// Input is narrowed to make room for the stepper. With LabelWidth 70 it spans x 78
				// to 187, and the stepper spans 189 to 200.
				Input.Frame = new CGRect (LabelWidth + 8, 0, 200 - LabelWidth - 10 - SliderWidth, EntryHeight);
				Input.AutoresizingMask = NSViewResizingMask.WidthSizable;
				Slider.Frame = new CGRect (Input.Frame.Right + 2, 0, SliderWidth, EntryHeight);
				Slider.AutoresizingMask = NSViewResizingMask.MinXMargin;
			}
		}
		/// <summary>
		/// A switch titled with the setting name. Its side label shows the section name, and is
		/// added only when this row starts a new section.
		/// </summary>
		class CheckboxEditor : InfoEditor
		{
			public NSButton Input;

			public CheckboxEditor(EditInfo info, bool showSection) : base(info)
			{
				Input = new NSButton ();
				Input.SetButtonType (NSButtonType.Switch);
				Input.State = info.checkbox.Checked ? NSCellStateValue.On : NSCellStateValue.Off;
				Input.Title = info.Name;
				Input.Action = new Selector ("inputChanged:");
				Input.Target = this;
				if (showSection) {
					Label.StringValue = info.Section;
					AddSubview (Label);
				}
				AddSubview (Input);
			}
			[Export("inputChanged:")]
			void InputChanged(NSObject sender) {
				try {
					var v = Input.State == NSCellStateValue.On;
					// Commits only when the checked state really changed.
					if (v != Info.checkbox.Checked) {
						Info.checkbox.Checked = v;
						Commit();
					}
				} catch (Exception ex) {
					Log.Error (ex);
				}
			}
			public override void PerformLayout () {
				this.Frame = new CGRect (0, 0, 200, EntryHeight);
				Label.Frame = new CGRect (0, LabelTop + 1, LabelWidth, EntryHeight);
				Input.Frame = new CGRect (LabelWidth + 6, 0, 200 - LabelWidth - 8, EntryHeight);
				Input.AutoresizingMask = NSViewResizingMask.WidthSizable;
			}
		}
	}
}
