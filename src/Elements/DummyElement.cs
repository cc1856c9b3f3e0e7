/*
 * Element subclass that only starts with ParentID -1, meaning no parent.
 */
namespace DrabeRen.Framework.Elements
{
	public class DummyElement : Element
	{
		public DummyElement()
		{
			ParentID = -1;
		}

		public DummyElement(int id) : base(id)
		{
			ParentID = -1;
		}
	}
}
