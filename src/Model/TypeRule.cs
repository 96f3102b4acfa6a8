/*
 * The order matters: ScheduleController turns these into codes 1, 2 and 3.
 */
namespace ValnoLin.Model
{
    enum TypeRule { Billing, Information, Birthday }
}
