/*
 * Clears or reloads one named in-memory cache on demand: menu, etype, enum, field or UIP
 * configuration. Reset matches the name exactly and case-sensitively; an unknown name does
 * nothing.
 */
using System;
using Salary.Common.Context;

namespace Salary.Feedback
{
	public class ResetCache
	{
		public ResetCache()
		{
		}

		private static void ResetMenu()
		{
			Salary.Menu.MenuDictionary.Reset() ;

		}

		private static  void ResetEtype()
		{
			Salary.Common.Etype.EtypeDictionary.Reset();
		}

		private static void ResetEnum(Context context)
		{
			Salary.Common.Enum.EnumDataAccess.Reload(context) ;
		}

		private static void ResetField(Context context)
		{
			// Syncs the field dictionary through the context before DataObject.Reset, in that
			// order.
			Salary.DataConfig.Field.FieldDictionary.Sync(context) ;
			Salary.DataAccess.DataObject.Reset();
		}

		private static void ResetUIP(Context context)
		{
			Microsoft.ApplicationBlocks.UIProcess.UIPConfiguration.Reset() ;
		}

		public static void Reset(string item,Context context)
		{

			switch(item)
			{
				case "Menu":
					ResetMenu() ;
					break ;
				case "Etype":
					ResetEtype() ;
					break ;
				case "Enum":
					ResetEnum(context) ;
					break ;
				case "Field":
					ResetField(context) ;
					break ;
				case "UIP":
					ResetUIP(context) ;
					break ;
			}
		}

	}
}
