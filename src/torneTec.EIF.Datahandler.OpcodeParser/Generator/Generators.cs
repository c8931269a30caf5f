using System.Collections.Generic;
using TorneTec.Hbc.Data;
using TorneTec.Hbc.Data.Management;
namespace torneTec.EIF.Datahandler.OpcodeParser.Generator
{
	/// <summary>
	/// Class that provides methods that act as providers for generators.
	/// </summary>
	[GeneratorAttribute("torneTec_EIF_Datahandler_OpcodeParser")]
  	[GeneratorAttribute("torneTec_EIF_Datahandler_OpcodeParser_OpcodeMover")]
	[GeneratorAttribute("torneTec_EIF_Datahandler_OpcodeParser_OpcodeModification")]
	public class Generators
	{
		
		/// <summary>
		/// Create an instance of OpcodeParserGenerator
		/// </summary>
        /// <param name="initInfo">not used in this provider</param> 
        /// <param name="args">Container, Container</param>
		[GeneratorProviderAttribute("torneTec_EIF_Datahandler_OpcodeParser")]
        public static IGenerator<IObjectBase> OpcodeParser(IInitializationInfo initInfo, System.Collections.IList args){
			// The provider names match the GeneratorAttribute entries on this class, and args are
			// passed on unchanged. Each generator throws NotSupportedException unless args are two
			// Containers.
			return new torneTec.EIF.Datahandler.OpcodeParser.Generators.OpcodeParserGenerator(args);
		}
		
		/// <summary>
		/// Create an instance of OpcodeMoverGenerator
		/// </summary>
        /// <param name="initInfo">not used in this provider</param> 
        /// <param name="args">Container, Container</param>
		[GeneratorProviderAttribute("torneTec_EIF_Datahandler_OpcodeParser_OpcodeMover")]
        public static IGenerator<IObjectBase> OpcodeMover(IInitializationInfo initInfo, System.Collections.IList args){
			// Produces the generator that OpcodeMover-based moves run through. The args schema is
			// checked by the generator itself.
			return new torneTec.EIF.Datahandler.OpcodeParser.Generators.OpcodeMoverGenerator(args);
		}
		
		/// <summary>
		/// Create an instance of OpcodeModificationGenerator
		/// </summary>
        /// <param name="initInfo">not used in this provider</param> 
        /// <param name="args">Container, Container</param>
		[GeneratorProviderAttribute("torneTec_EIF_Datahandler_OpcodeParser_OpcodeModification")]
        public static IGenerator<IObjectBase> OpcodeModifier(IInitializationInfo initInfo, System.Collections.IList args){
			// Produces the generator wrapping OpcodeModifier. The args schema is checked by the
			// generator itself.
			return new torneTec.EIF.Datahandler.OpcodeParser.Generators.OpcodeModificationGenerator(args);
		}
	}
}
