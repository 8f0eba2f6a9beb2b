/*
 * Parser contract: one argument string updates a ParameterInfo passed by ref.
 */
namespace NORSAVEX.Model
{
    interface IParameterParser
    {
        bool Parse(string arg, ref ParameterInfo info);
    }
}
