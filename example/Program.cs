// Starts the host with the plugin, then runs one frame per line of standard input and prints
// what each frame drew; at the end, the tooltip of each piece in the bag.
using System;
using UnityEngine;

namespace Example
{
    public static class Program
    {
        public static void Main()
        {
            Host host = Host.Load();
            Player jogador = Host.MakePlayer();
            string linha;
            while ((linha = Console.ReadLine()) != null)
            {
                Console.WriteLine("-- frame " + (Time.frameCount + 1) + (linha == "" ? "" : ": " + linha));
                foreach (string desenho in host.Frame(linha)) Console.WriteLine("   " + desenho);
            }
            foreach (ItemDrop.ItemData item in jogador.GetInventory().GetAllItems())
                Console.WriteLine("-- tooltip\n" + item.GetTooltip(-1));
        }
    }
}
