namespace DrabeRen.Framework.Elements
{
	/// <summary>
	/// A view folder shown without a check box.
	/// </summary>
	public class View3DCategory : Category
	{
		public View3DCategory(string name)
		{
			base.Name= name;
			base.ShowCheckBox = false;
		}
	}
}
