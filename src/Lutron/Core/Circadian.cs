using System;

namespace EvvoNia.Lutron.Core
{
    /// <summary>
    /// Curva tunable white: quente antes das 6h e a partir das 20h, transição suave para
    /// branco-frio entre 6h e 11h, frio até 15h e de volta ao quente até 20h.
    /// </summary>
    public static class Circadian
    {
        public static readonly TimeSpan MorningStart = TimeSpan.FromHours(6);
        public static readonly TimeSpan MorningEnd = TimeSpan.FromHours(11);
        public static readonly TimeSpan EveningStart = TimeSpan.FromHours(15);
        public static readonly TimeSpan EveningEnd = TimeSpan.FromHours(20);
        public const int WarmKelvin = 2700;
        public const int CoolKelvin = 5000;

        /// <summary>temperatura alvo para um horário local, arredondada a múltiplos de 50K</summary>
        public static int Kelvin(DateTime localTime)
        {
            TimeSpan t = localTime.TimeOfDay;
            double cool;
            // Fully warm before 6:00 and from 20:00 on.
            if (t < MorningStart || t >= EveningEnd) cool = 0;
            else if (t < MorningEnd) cool = Smooth((t - MorningStart).TotalMinutes / (MorningEnd - MorningStart).TotalMinutes);
            else if (t < EveningStart) cool = 1;
            else cool = 1 - Smooth((t - EveningStart).TotalMinutes / (EveningEnd - EveningStart).TotalMinutes);

            // Rounded to 50 K steps: at 8:30, x is 0.5, smoothstep gives 0.5, 2700 + 2300 × 0.5 =
            // 3850 K.
            return (int)(Math.Round((WarmKelvin + (CoolKelvin - WarmKelvin) * cool) / 50.0) * 50);
        }

        // smoothstep: transição sem degrau perceptível entre frio e quente
        private static double Smooth(double x)
        {
            // Clamping keeps the cubic inside 0..1 even for inputs slightly outside the range.
            x = Math.Max(0, Math.Min(1, x));
            return x * x * (3 - 2 * x);
        }
    }
}
