/*
 * Native wake-up call shape behind ITurnOnControl; takes enable, returns int.
 */
namespace NORSAVEX.Model
{
    public delegate int ZALRARIO_WakeUpComponents(bool enable);
}
