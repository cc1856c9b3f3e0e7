/*
 * Contracts for data written and read both as Stream state and as Xml world data. ParameterObject
 * also exposes its bound object and whether state or world saving is needed.
 */
using DrabeRen.Framework.Common;
using DrabeRen.Common;

namespace DrabeRen.Framework.ParameterSpace
{
    public interface ParameterObject
    {
        object getBindObject();
        bool needState();
        void saveState(Stream stream);
        void restoreState(Stream stream);
        bool needWorld();
        void saveWorld(Xml xml);
        void loadWorld(Xml xml);
    }
	
	public interface ParameterValue
	{
		void saveState(Stream stream);
		void restoreState(Stream stream);
		void saveWorld(Xml xml);
        void loadWorld(Xml xml);
	}
}
