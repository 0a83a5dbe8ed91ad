/*
 * Event data that carries a single DrawingEventType, set by the constructor and held in a public
 * field.
 */
using System;using System.Collections.Generic;using System.Linq;using System.Text;using System.Drawing;using System.Threading.Tasks;
namespace Renvaren.UI{
public class DrawingEventArgs : EventArgs{ public DrawingEventType Type; public DrawingEventArgs(DrawingEventType type) { Type = type; }}
}
